/*
 * Fetches the game manifest over HTTP in a coroutine started from Start, parses it with
 * JsonUtility into GameManifest, and logs the version fields and the Windows URL. A failed request
 * or a null parse result logs an error and ends the coroutine.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

public class GameManifestTester : MonoBehaviour
{
    [Serializable]
    public class PlatformInfo
    {
        public string url;
        public string sha256;
    }

    /// <summary>
    /// Field names must match the manifest's JSON keys, since JsonUtility maps keys to public
    /// fields by name.
    /// </summary>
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
        StartCoroutine(FetchGameManifest());
    }

    private System.Collections.IEnumerator FetchGameManifest()
    {
        Debug.Log("[GameManifestTester] Fetching: " + GameManifestUrl);

        using (UnityWebRequest req = UnityWebRequest.Get(GameManifestUrl))
        {
            // Suspends the coroutine until the request finishes; the using block disposes of the
            // request when the coroutine leaves it.
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[GameManifestTester] ERROR: " + req.error);
                Debug.LogError(string.Format("[GameManifestTester] Response Code: {0}", req.responseCode));
                yield break;
            }

            string json = req.downloadHandler.text;
            Debug.Log("[GameManifestTester] Raw JSON:\n" + json);

            GameManifest manifest = JsonUtility.FromJson<GameManifest>(json);
            if (manifest == null)
            {
                Debug.LogError("[GameManifestTester] Failed to parse JSON into GameManifest.");
                yield break;
            }

            Debug.Log("[GameManifestTester] latest=" + manifest.latest + " minAllowed=" + manifest.minAllowed);
            // The null check on win lets a manifest without that entry log null instead of
            // throwing.
            Debug.Log("[GameManifestTester] win.url=" + (manifest.win != null ? manifest.win.url : null));
        }
    }
}
