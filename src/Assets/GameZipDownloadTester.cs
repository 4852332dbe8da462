/*
 * Downloads the Windows game zip named by the remote manifest and checks it against the manifest's
 * SHA-256, all in one coroutine started from Start. The manifest is fetched and parsed first, and
 * its win.url and latest choose the source and the local file name. The body streams straight to
 * disk, and ComputeSha256 hashes the finished file for comparison. Any failure logs an error and
 * ends the coroutine; a hash mismatch also deletes the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

public class GameZipDownloadTester : MonoBehaviour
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

    public string GameManifestUrl = "https://downloads.launcherhost.example/game/manifest.json";

    void Start()
    {
        StartCoroutine(Run());
    }

    private System.Collections.IEnumerator Run()
    {
        Debug.Log("[DL] Fetching manifest: " + GameManifestUrl);

        GameManifest manifest = null;

        // 1) Fetch manifest
        using (UnityWebRequest req = UnityWebRequest.Get(GameManifestUrl))
        {
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(string.Format("[DL] Manifest ERROR: {0} (code {1})", req.error, req.responseCode));
                yield break;
            }

            manifest = JsonUtility.FromJson<GameManifest>(req.downloadHandler.text);
            // A missing win entry or an empty url ends the run here, since the download needs
            // both.
            if (manifest == null || manifest.win == null || string.IsNullOrEmpty(manifest.win.url))
            {
                Debug.LogError("[DL] Manifest parse failed or missing win.url");
                yield break;
            }
        }

        // 2) Download ZIP (for now: Windows)
        string zipUrl = manifest.win.url;
        // Normalised to trimmed lower case so it compares directly with ComputeSha256's lower-case
        // hex. A missing hash becomes an empty string, which later skips the check.
        string expectedSha = (manifest.win.sha256 ?? "").Trim().ToLowerInvariant();

        Debug.Log("[DL] latest=" + manifest.latest + " win.url=" + zipUrl);
        Debug.Log("[DL] expected sha256=" + expectedSha);

        string downloadsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelvaTro",
            "Downloads"
        );
        Directory.CreateDirectory(downloadsDir);

        string zipName = "MelvaTro-" + manifest.latest + ".zip";
        string zipPath = Path.Combine(downloadsDir, zipName);

        Debug.Log("[DL] Downloading to: " + zipPath);

        using (UnityWebRequest req = new UnityWebRequest(zipUrl, UnityWebRequest.kHttpVerbGET))
        {
            // DownloadHandlerFile writes the body to zipPath as it arrives instead of holding it
            // in memory, and removeFileOnAbort deletes the partial file if the request is aborted.
            req.downloadHandler = new DownloadHandlerFile(zipPath)
            {
                removeFileOnAbort = true
            };
            req.timeout = 0; // no timeout

            var op = req.SendWebRequest();

            // Starting at 0 makes the first progress line appear on the first frame once the app
            // has run for at least a second.
            float lastLogTime = 0f;
            while (!op.isDone)
            {
                // Log progress once per second (avoid console spam)
                if (Time.realtimeSinceStartup - lastLogTime >= 1f)
                {
                    lastLogTime = Time.realtimeSinceStartup;
                    Debug.Log(string.Format("[DL] Progress: {0:0.0}%", req.downloadProgress * 100f));
                }
                yield return null;
            }

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(string.Format("[DL] Download ERROR: {0} (code {1})", req.error, req.responseCode));
                yield break;
            }
        }

        Debug.Log("[DL] Download complete. Computing SHA256...");

        string actualSha = ComputeSha256(zipPath);
        Debug.Log("[DL] actual sha256=" + actualSha);

        // The comparison is exact string equality, which works because both sides are lower-case
        // hex without separators.
        if (!string.IsNullOrEmpty(expectedSha) && actualSha != expectedSha)
        {
            Debug.LogError("[DL] SHA256 MISMATCH! (Do NOT extract/use this file)");
            File.Delete(zipPath);
            yield break;
        }

        Debug.Log("[DL] SHA256 OK ✅ (Next step will be extracting + installing)");
    }

    private static string ComputeSha256(string filePath)
    {
        using (FileStream fs = File.OpenRead(filePath))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(fs);
            // BitConverter yields upper-case pairs joined by dashes, such as 'A1-B2-...'. Removing
            // the dashes and lowering the case gives the 64-character lower-case hex string
            // compared against the manifest.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
