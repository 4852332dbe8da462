/*
 * Keeps a launcher and its game current from two remote JSON manifests, then lets the user start
 * the game. Boot, started from Start, first compares launcherVersion with the launcher manifest;
 * if it is older, SelfUpdateLauncher installs and starts the new launcher and quits. Otherwise
 * Boot fetches the game manifest, compares installed_version.txt with latest and minAllowed, and
 * runs DownloadVerifyInstall when needed. Downloads go through DownloadFile, are hashed, unpacked
 * into a temporary folder and copied into a per-version folder. EnablePlay then binds the Play
 * button to that version.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Debug = UnityEngine.Debug;

public class LauncherController : MonoBehaviour
{
    [Serializable]
    public class PlatformInfo
    {
        public string url;
        public string sha256;
    }

    [Serializable]
    public class GameManifest
    {
        public string latest;
        public string minAllowed;
        public PlatformInfo win;
        public PlatformInfo mac;
    }

    [Header("Config")]
    public string gameManifestUrl = "https://downloads.launcherhost.example/online/manifest.json";
    /// <summary>
    /// Read by the same FetchManifest as the game manifest, so it has the same JSON shape, with
    /// latest naming the newest launcher version.
    /// </summary>
    public string launcherManifestUrl = "https://downloads.launcherhost.example/launcher/manifest.json";

    // Windows artifacts
    public string exeName = "MelvaTroOnline.exe";
    /// <summary>
    /// Both executable names must match files inside the release zips exactly, since FindExe
    /// searches for them by name.
    /// </summary>
    public string launcherExeName = "MelvaTroLauncher.exe";

    // macOS artifacts (folder-based)
    public string macGameAppName = "MelvaTroOnline.app";
    /// <summary>
    /// On macOS the apps are bundles, which are folders, so FindApp searches for directories with
    /// these names.
    /// </summary>
    public string macLauncherAppName = "MelvaTroLauncher.app";

    // Keep this in sync with what you put on the server for launcher releases
    public string launcherVersion = "1.0.0";

    [Header("UI References")]
    public TMP_Text statusText;
    public Slider progressBar;
    public Button playButton;

    // -------------------------
    // Paths
    // -------------------------
    private const string CompanyFolder = "MelvaTro";
    private const string GameFolder = "MelvaTro Online";
    private const string LauncherFolder = "MelvaTro Launcher";

    /// <summary>
    /// True only for a built macOS player; in the editor this is false, so the win manifest entry
    /// and the .exe names are used there.
    /// </summary>
    private bool IsMac => Application.platform == RuntimePlatform.OSXPlayer;

    private string BaseDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyFolder);
    private string DownloadsDir => Path.Combine(BaseDir, "Downloads");
    private string GameDir => Path.Combine(BaseDir, GameFolder);
    private string LauncherDir => Path.Combine(BaseDir, LauncherFolder);
    /// <summary>
    /// The marker sits at the root of GameDir, not inside a version folder, and records which of
    /// the per-version folders is current.
    /// </summary>
    private string InstalledVersionFile => Path.Combine(GameDir, "installed_version.txt");

    private void Awake()
    {
        // Start in a disabled state until verification is done
        if (playButton != null) playButton.interactable = false;
        if (progressBar != null) progressBar.value = 0f;
    }

    private void Start()
    {
        StartCoroutine(Boot());
    }

    private IEnumerator Boot()
    {
        Directory.CreateDirectory(DownloadsDir);
        Directory.CreateDirectory(GameDir);
        Directory.CreateDirectory(LauncherDir);

        // -------------------------
        // See if launcher itself needs an update
        // -------------------------
        SetStatus("Checking launcher updates...");
        SetProgress(0f);

        GameManifest launcherMf = null;
        {
            // FetchManifest reports success only through the callback, so launcherMf stays null
            // when the fetch or validation fails, and the launcher check is skipped.
            yield return FetchManifest(launcherManifestUrl, (m) => launcherMf = m);
            // Example: launcherVersion '1.0.0' with latest '1.0.1' makes IsVersionAtLeast return
            // false, so an update starts. An equal or newer local version continues to the game
            // check.
            if (launcherMf != null && !IsVersionAtLeast(launcherVersion, launcherMf.latest))
            {
                // Launcher update needed
                yield return SelfUpdateLauncher(launcherMf);
                // Boot also ends here when the self-update fails, leaving Play disabled with the
                // failure shown in the status text.
                yield break; // SelfUpdate restarts the launcher
            }
        }

        // -------------------------
        // Fetch game manifest + ensure game installed/valid
        // -------------------------
        SetStatus("Checking for updates...");
        SetProgress(0f);

        GameManifest manifest = null;
        yield return FetchManifest(gameManifestUrl, (m) => manifest = m);
        // Without a manifest, the recorded version is checked against itself, so Play is offered
        // whenever that version's folder exists.
        if (manifest == null)
        {
            // Offline allowed: play the installed version, if any
            string offline = ReadInstalledVersion();
            if (IsInstalledAndValid(offline, offline)) EnablePlay(offline);
            yield break;
        }

        // Null when the marker file is missing or unreadable; IsInstalledAndValid rejects null, so
        // that case always leads to a download.
        string installed = ReadInstalledVersion();

        // Decide if we can play now (offline allowed)
        bool canPlayNow = IsInstalledAndValid(installed, manifest.latest);

        // If below minAllowed, we MUST update before playing
        bool mustUpdate = !IsVersionAtLeast(installed, manifest.minAllowed);

        // An empty minAllowed counts as met. Otherwise an unknown or lower installed version
        // forces a download even when it passed the latest check.
        if (mustUpdate)
        {
            SetStatus("Update required (min " + manifest.minAllowed + ")...");
            canPlayNow = false;
        }

        // If not installed/valid, download + verify + install
        if (!canPlayNow)
        {
            yield return DownloadVerifyInstall(manifest);

            // Checked again from disk because DownloadVerifyInstall reports failure only through
            // the status text. If the marker or folder is still wrong, Play stays disabled.
            if (!IsInstalledAndValid(ReadInstalledVersion(), manifest.latest))
                yield break;
        }

        // At this point:
        // - We either have a valid install (could be "optional update available" or "forced update complete")
        // - Or we failed (stay disabled)
        SetStatus("Ready");
        // Play is bound to latest, which has passed the installed-and-valid check on one of the
        // two paths above.
        EnablePlay(manifest.latest);
    }

    private PlatformInfo PickPlatform(GameManifest mf)
    {
        return IsMac ? mf.mac : mf.win;
    }

    // -------------------------
    // Manifest fetch
    // -------------------------
    private IEnumerator FetchManifest(string url, Action<GameManifest> onOk)
    {
        SetStatus("Fetching manifest...");

        // The cache-busting parameter plus the no-cache headers ask caches and CDNs for a fresh
        // copy, so a newly published manifest is seen at once.
        string finalUrl = AddCacheBuster(url);

        using (UnityWebRequest req = UnityWebRequest.Get(finalUrl))
        {
            // Good bypass headers (some CDNs care about these)
            req.SetRequestHeader("Cache-Control", "no-cache");
            req.SetRequestHeader("Pragma", "no-cache");
            req.SetRequestHeader("User-Agent", "Mozilla/5.0");

            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                SetStatus("Manifest error: " + req.error);
                Debug.LogError("[Launcher] Manifest ERROR: " + req.error + " code " + req.responseCode + " url=" + finalUrl);
                yield break;
            }

            GameManifest m = JsonUtility.FromJson<GameManifest>(req.downloadHandler.text);

            // Validation looks only at the current platform's entry, so a manifest with just a mac
            // block is accepted on macOS and rejected on Windows.
            PlatformInfo pi = (m == null) ? null : (IsMac ? m.mac : m.win);

            if (m == null || pi == null || string.IsNullOrEmpty(pi.url) || string.IsNullOrEmpty(m.latest))
            {
                SetStatus("Manifest invalid (missing fields).");
                Debug.LogError("[Launcher] Manifest invalid or missing platform.url/latest");
                yield break;
            }

            // The callback runs only after every check passes; each failure path ends without
            // calling it.
            onOk?.Invoke(m);
        }
    }

    // -------------------------
    // Launcher self-update
    // -------------------------
    private IEnumerator SelfUpdateLauncher(GameManifest launcherMf)
    {
        string ver = launcherMf.latest;
        PlatformInfo pi = PickPlatform(launcherMf);

        // pi is non-null because FetchManifest validated this same platform entry before Boot
        // passed the manifest in.
        string url = pi.url;
        string expectedSha = (pi.sha256 ?? "").Trim().ToLowerInvariant();

        // The launcher name prefix keeps this zip apart from a game zip of the same version in the
        // shared Downloads folder.
        string zipPath = Path.Combine(DownloadsDir, "MelvaTroLauncher-" + ver + ".zip");

        // We'll install launcher update into: Launcher/<ver>/
        string installDir = Path.Combine(LauncherDir, ver);

        SetStatus("Updating launcher to " + ver + "...");

        // 1) Download
        yield return DownloadFile(url, zipPath);
        // Failure is inferred from a missing file, since DownloadFile returns no result and tries
        // to remove any earlier copy before starting.
        if (!File.Exists(zipPath))
        {
            SetStatus("Launcher update failed (zip missing).");
            yield break;
        }

        // 2) Verify
        if (!string.IsNullOrEmpty(expectedSha))
        {
            // Runs only when the manifest gives a hash; an empty sha256 goes straight to
            // installing.
            SetStatus("Verifying launcher update...");
            SetProgress(0.95f);

            string actual = ComputeSha256(zipPath);
            // Compared ignoring case, so an upper-case hash in the manifest still matches
            // ComputeSha256's lower-case output.
            if (!string.Equals(actual, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("Launcher SHA256 mismatch! (Update blocked)");
                Debug.LogError("[Launcher] Launcher SHA MISMATCH expected=" + expectedSha + " actual=" + actual);
                yield break;
            }
        }

        // 3) Install to TEMP then copy
        SetStatus("Installing launcher update...");
        SetProgress(0.97f);

        // A unique temporary folder for each attempt. The finally block removes it whether the
        // install succeeds, throws or returns early.
        string tempDir = Path.Combine(BaseDir, "TempLauncherInstall", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        try
        {
            ExtractZipSafe(zipPath, tempDir);
            string effectiveRoot = GetEffectiveRoot(tempDir);

            // Each launcher version gets its own folder under LauncherDir; only this version's
            // folder is replaced, and older version folders remain.
            if (Directory.Exists(installDir))
                Directory.Delete(installDir, true);

            Directory.CreateDirectory(installDir);
            CopyDirectory(effectiveRoot, installDir);

            SetStatus("Restarting launcher...");
            if (IsMac)
            {
                string macAppPath = FindApp(installDir, macLauncherAppName);
                if (string.IsNullOrEmpty(macAppPath))
                {
                    SetStatus("Launcher update installed, but .app not found.");
                    Debug.LogError("[Launcher] Could not find " + macLauncherAppName + " under " + installDir);
                    yield break;
                }

                // On macOS the bundle is started with the system open command, and the path is
                // quoted so spaces in folder names survive.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = "\"" + macAppPath + "\"",
                    UseShellExecute = false
                });
            }
            else
            {
                string exe = FindExe(installDir, launcherExeName);
                if (string.IsNullOrEmpty(exe))
                {
                    SetStatus("Launcher update installed, but EXE not found.");
                    Debug.LogError("[Launcher] Could not find " + launcherExeName + " under " + installDir);
                    yield break;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = true
                });
            }

            // Quitting hands over to the newly started launcher. It is reached only after
            // Process.Start returned without an exception.
            Application.Quit();
        }
        catch (Exception ex)
        {
            // Extraction, copy and launch errors all end here, leaving Play disabled because Boot
            // stops after the self-update.
            SetStatus("Launcher update failed (see Console).");
            Debug.LogError("[Launcher] SelfUpdate exception:\n" + ex);
            yield break;
        }
        finally
        {
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    // -------------------------
    // Game download + verify + install
    // -------------------------
    private IEnumerator DownloadVerifyInstall(GameManifest manifest)
    {
        // latest names both the zip and the version folder, and it is written to the marker file
        // after a successful copy.
        string version = manifest.latest;
        PlatformInfo pi = PickPlatform(manifest);

        string zipUrl = pi.url;
        string expectedSha = (pi.sha256 ?? "").Trim().ToLowerInvariant();

        string zipPath = Path.Combine(DownloadsDir, "MelvaTro-" + version + ".zip");
        string installDir = Path.Combine(GameDir, version);

        // 1) Download
        SetStatus("Downloading " + version + "...");
        // DownloadFile moves the bar from 0 to 0.9; verification then sets 0.95, installation 0.97
        // and completion 1.
        yield return DownloadFile(zipUrl, zipPath);

        if (!File.Exists(zipPath))
        {
            SetStatus("Download failed (file missing).");
            yield break;
        }

        // 2) Verify
        if (!string.IsNullOrEmpty(expectedSha))
        {
            SetStatus("Verifying download...");
            SetProgress(0.95f);

            string actual = ComputeSha256(zipPath);
            if (!string.Equals(actual, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("SHA256 mismatch! Re-download required.");
                Debug.LogError("[Launcher] SHA MISMATCH expected=" + expectedSha + " actual=" + actual);
                // stay disabled; next run will retry -- zip will be re-downloaded if invalid
                yield break;
            }
        }

        // 3) Install to TEMP then copy
        SetStatus("Installing...");
        SetProgress(0.97f);

        string tempDir = Path.Combine(BaseDir, "TempInstall", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        try
        {
            ExtractZipSafe(zipPath, tempDir);
            string effectiveRoot = GetEffectiveRoot(tempDir);

            // An existing copy of this version is removed only after the new zip has been verified
            // and extracted, so a failed extraction leaves it in place.
            if (Directory.Exists(installDir))
                Directory.Delete(installDir, true);

            Directory.CreateDirectory(installDir);
            CopyDirectory(effectiveRoot, installDir);

            // Written last, after the copy; an exception before this line leaves the previous
            // marker value unchanged.
            File.WriteAllText(InstalledVersionFile, version);

            SetProgress(1f);
            SetStatus("Installed " + version);
        }
        catch (Exception ex)
        {
            SetStatus("Install failed (see Console).");
            Debug.LogError("[Launcher] Install exception:\n" + ex);
            yield break;
        }
        finally
        {
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    private IEnumerator DownloadFile(string url, string toPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(toPath));

        // Always start fresh download
        try { if (File.Exists(toPath)) File.Delete(toPath); } catch { }

        string finalUrl = AddCacheBuster(url);

        using (UnityWebRequest req = new UnityWebRequest(finalUrl, UnityWebRequest.kHttpVerbGET))
        {
            req.downloadHandler = new DownloadHandlerFile(toPath) { removeFileOnAbort = true };
            // A timeout of 0 disables Unity's request timeout, so a slow, large download is not
            // cut off.
            req.timeout = 0;

            // Bypass cache
            req.SetRequestHeader("Cache-Control", "no-cache");
            req.SetRequestHeader("Pragma", "no-cache");
            req.SetRequestHeader("User-Agent", "Mozilla/5.0");

            var op = req.SendWebRequest();
            while (!op.isDone)
            {
                // Scaled into 0..0.9 so the later verify and install steps can show progress above
                // it; the loop polls once per frame.
                SetProgress(Mathf.Clamp01(req.downloadProgress * 0.9f));
                yield return null;
            }

            // Errors only set the status and log; the caller learns of them from the file being
            // absent.
            if (req.result != UnityWebRequest.Result.Success)
            {
                SetStatus("Download error: " + req.error);
                Debug.LogError("[Launcher] Download ERROR: " + req.error + " code " + req.responseCode + " url=" + finalUrl);
                yield break;
            }

            SetProgress(0.9f);
        }
    }

    private static string AddCacheBuster(string url)
    {
        // Null becomes empty, and an empty URL is returned without a parameter.
        url = (url ?? "").Trim();
        if (url.Length == 0) return url;

        string sep = url.Contains("?") ? "&" : "?";
        return url + sep + "cb=" + DateTime.UtcNow.Ticks.ToString();
    }

    // -------------------------
    // Play button
    // -------------------------
    private void EnablePlay(string version)
    {
        if (playButton == null) return;

        playButton.interactable = true;
        // Clears earlier handlers so a repeated EnablePlay call does not attach a second launch
        // action.
        playButton.onClick.RemoveAllListeners();

        // The lambda captures version, so the folder is resolved and searched at click time, not
        // when the button is enabled.
        playButton.onClick.AddListener(() =>
        {
            try
            {
                string installDir = Path.Combine(GameDir, version);
                
                if (IsMac)
                {
                    string macAppPath = FindApp(installDir, macGameAppName);
                    if (string.IsNullOrEmpty(macAppPath))
                    {
                        SetStatus("Could not find game .app.");
                        Debug.LogError("[Launcher] Could not find " + macGameAppName + " under " + installDir);
                        return;
                    }

                    SetStatus("Launching...");
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "open",
                        Arguments = "\"" + macAppPath + "\"",
                        UseShellExecute = false
                    });

                    // The launcher quits only after the game process has started; a missing app or
                    // a Process.Start exception keeps it open with an error status.
                    Application.Quit();
                }
                else
                {
                    string exe = FindExe(installDir, exeName);
                    if (string.IsNullOrEmpty(exe))
                    {
                        SetStatus("Could not find game EXE.");
                        Debug.LogError("[Launcher] Could not find " + exeName + " under " + installDir);
                        return;
                    }

                    SetStatus("Launching...");
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        WorkingDirectory = Path.GetDirectoryName(exe),
                        UseShellExecute = true
                    });

                    Application.Quit();
                }
            }
            catch (Exception ex)
            {
                SetStatus("Launch failed (see Console).");
                Debug.LogError("[Launcher] Launch exception:\n" + ex);
            }
        });
    }

    // -------------------------
    // UI helpers
    // -------------------------
    private void SetStatus(string msg)
    {
        if (statusText != null) statusText.text = "Status: " + msg;
        Debug.Log("[Launcher] " + msg);
    }

    private void SetProgress(float v)
    {
        if (progressBar != null) progressBar.value = v;
    }

    // -------------------------
    // Install/version helpers
    // -------------------------
    private string ReadInstalledVersion()
    {
        try
        {
            if (!File.Exists(InstalledVersionFile)) return null;
            // Trimmed so a trailing newline in the marker file does not break version parsing or
            // the folder lookup.
            return File.ReadAllText(InstalledVersionFile).Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Versions count as equal when each is at least the other, so '1.0' and '1.0.0' match; the
    /// folder named by installedVer must also exist.
    /// </summary>
    private bool IsInstalledAndValid(string installedVer, string latestVer)
    {
        if (string.IsNullOrEmpty(installedVer)) return false;

        // "Valid" means installed version exists and matches latest
        if (!IsVersionAtLeast(installedVer, latestVer) || !IsVersionAtLeast(latestVer, installedVer))
            return false; // they're different

        string installDir = Path.Combine(GameDir, installedVer);
        return Directory.Exists(installDir);
    }

    private static bool IsVersionAtLeast(string current, string required)
    {
        if (string.IsNullOrEmpty(required)) return true;  // no minimum -> ok
        if (string.IsNullOrEmpty(current)) return false;  // installed -> unknown -> fail

        (int cMaj, int cMin, int cPatch) = ParseVer(current);
        (int rMaj, int rMin, int rPatch) = ParseVer(required);

        // Example: current '1.10.0' against '1.9.5' compares minor 10 with 9 and returns true,
        // which a plain string comparison would not.
        if (cMaj != rMaj) return cMaj > rMaj;
        if (cMin != rMin) return cMin > rMin;
        return cPatch >= rPatch;
    }

    private static (int, int, int) ParseVer(string s)
    {
        // Missing or unparsable parts become 0, so '2' gives (2,0,0) and '1.x.3' gives (1,0,3);
        // parts after the third are ignored.
        string[] p = s.Split('.');
        int a = p.Length > 0 ? SafeInt(p[0]) : 0;
        int b = p.Length > 1 ? SafeInt(p[1]) : 0;
        int c = p.Length > 2 ? SafeInt(p[2]) : 0;
        return (a, b, c);
    }

    private static int SafeInt(string s)
    {
        int v;
        return int.TryParse(s.Trim(), out v) ? v : 0;
    }

    private static string ComputeSha256(string filePath)
    {
        using (FileStream fs = File.OpenRead(filePath))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(fs);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }

    // -------------------------
    // Zip helpers
    // -------------------------
    private static void ExtractZipSafe(string zipPath, string destDir)
    {
        using (ZipArchive zip = ZipFile.OpenRead(zipPath))
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Folder entries have an empty Name and are skipped; the folders that files need
                // are created on demand.
                if (string.IsNullOrEmpty(entry.Name))
                    continue; // directory entry

                string outPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName));

                // An entry resolving outside destDir's full path throws, which aborts the whole
                // install in the caller's catch block.
                if (!outPath.StartsWith(Path.GetFullPath(destDir), StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Blocked unsafe zip entry: " + entry.FullName);

                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                entry.ExtractToFile(outPath, overwrite: true);
            }
        }
    }

    private static string GetEffectiveRoot(string extractedDir)
    {
        string[] dirs = Directory.GetDirectories(extractedDir);
        string[] files = Directory.GetFiles(extractedDir);

        // Only a lone top folder with no loose files is unwrapped, so a zip packed as 'Game/...'
        // installs its contents directly into the version folder.
        if (dirs.Length == 1 && files.Length == 0)
            return dirs[0];

        return extractedDir;
    }

    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string dest = Path.Combine(targetDir, Path.GetFileName(file));
            File.Copy(file, dest, overwrite: true);
        }

        foreach (string sub in Directory.GetDirectories(sourceDir))
        {
            string destSub = Path.Combine(targetDir, Path.GetFileName(sub));
            CopyDirectory(sub, destSub);
        }
    }

    private static string FindExe(string rootDir, string exeName)
    {
        // A recursive search by exact name; the first match is used, and null tells the caller to
        // show a not-found status.
        string[] found = Directory.GetFiles(rootDir, exeName, SearchOption.AllDirectories);
        return (found.Length == 0) ? null : found[0];
    }

    private static string FindApp(string rootDir, string appName)
    {
        string[] found = Directory.GetDirectories(rootDir, appName, SearchOption.AllDirectories);
        return (found.Length == 0) ? null : found[0];
    }
}
