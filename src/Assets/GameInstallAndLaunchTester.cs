/*
 * Installs a game version that was already downloaded as a zip, then starts it, all from Start.
 * The zip is unpacked into a fresh temporary folder by ExtractZipSafe. GetEffectiveRoot strips a
 * single wrapping folder, CopyDirectory fills a cleared version folder, and FindExe finds the
 * executable to launch. Everything runs inside one try block, so any exception ends the sequence
 * with a logged error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;

public class GameInstallAndLaunchTester : MonoBehaviour
{
    /// <summary>
    /// Chooses both the zip file name and the install folder, so a zip is picked up only when its
    /// name carries exactly this version.
    /// </summary>
    private const string GameVersion = "1.0.4";

    void Start()
    {
        try
        {
            string zipPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelvaTro",
                "Downloads",
                "MelvaTro-" + GameVersion + ".zip"
            );

            if (!File.Exists(zipPath))
            {
                UnityEngine.Debug.LogError("[INSTALL] ZIP not found: " + zipPath);
                return;
            }

            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelvaTro",
                "Game",
                GameVersion
            );

            // A new GUID in N format (32 hex digits, no dashes) gives each run its own extraction
            // folder, so leftovers from an earlier attempt cannot mix in.
            string tempDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelvaTro",
                "TempInstall",
                Guid.NewGuid().ToString("N")
            );

            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(installDir);

            UnityEngine.Debug.Log("[INSTALL] Using ZIP: " + zipPath);
            UnityEngine.Debug.Log("[INSTALL] Extracting to TEMP: " + tempDir);

            ExtractZipSafe(zipPath, tempDir);

            string effectiveRoot = GetEffectiveRoot(tempDir);
            UnityEngine.Debug.Log("[INSTALL] Effective root: " + effectiveRoot);

            // Copy everything into the version folder.
            UnityEngine.Debug.Log("[INSTALL] Installing to: " + installDir);
            // The old version folder is removed only after extraction and root detection have
            // succeeded, so a bad zip leaves an existing install untouched. Deleting and then
            // recreating it stops files from an earlier install of this version from surviving
            // beside the new ones.
            if (Directory.Exists(installDir))
                Directory.Delete(installDir, true);

            Directory.CreateDirectory(installDir);
            CopyDirectory(effectiveRoot, installDir);

            // Mark installed version
            File.WriteAllText(Path.Combine(installDir, "installed_version.txt"), GameVersion);

            string exe = FindExe(installDir, "MelvaTro.exe");
            if (string.IsNullOrEmpty(exe))
            {
                UnityEngine.Debug.LogError("[INSTALL] Could not find MelvaTro.exe after install.");
                UnityEngine.Debug.LogError("[INSTALL] Please open folder and tell me what EXE name you see: " + installDir);
                return;
            }

            UnityEngine.Debug.Log("[INSTALL] Found EXE: " + exe);

            // Launch the game.
            UnityEngine.Debug.Log("[INSTALL] Launching game...");
            // Setting the working directory to the executable's own folder makes the game start
            // with that folder as its current directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = true
            });

            // Cleanup temp folder after launch.
            try { Directory.Delete(tempDir, true); } catch { }

            UnityEngine.Debug.Log("[INSTALL] Done ✅");
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[INSTALL] Exception:\n" + ex);
        }
    }

    // -------------------------
    // Helpers
    // -------------------------

    private static void ExtractZipSafe(string zipPath, string destDir)
    {
        // Each file entry is resolved to a full path under destDir and written with overwrite.
        // Entries with an empty Name are folder records; their folders are created on demand for
        // the files inside them. An entry whose resolved path does not begin with destDir's full
        // path, such as one containing '../', throws and stops the whole install.
        using (ZipArchive zip = ZipFile.OpenRead(zipPath))
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name))
                    continue; // directory entry

                string outPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName));

                // Zip Slip protection
                if (!outPath.StartsWith(Path.GetFullPath(destDir), StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Blocked unsafe zip entry: " + entry.FullName);

                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                entry.ExtractToFile(outPath, overwrite: true);
            }
        }
    }

    // if ZIP contains one top folder, use it as effective root
    private static string GetEffectiveRoot(string extractedDir)
    {
        // Example: a zip holding only 'Game-1.0.4/' returns that folder, so its contents land
        // directly in the version folder. A zip with a loose top-level file or two top folders
        // returns extractedDir unchanged.
        string[] dirs = Directory.GetDirectories(extractedDir);
        string[] files = Directory.GetFiles(extractedDir);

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

    /// <summary>
    /// Returns the first match of a recursive name search, or null when there is none, which the
    /// caller treats as a failed install.
    /// </summary>
    private static string FindExe(string rootDir, string exeName)
    {
        string[] found = Directory.GetFiles(rootDir, exeName, SearchOption.AllDirectories);
        if (found.Length == 0) return null;
        return found[0];
    }
}
