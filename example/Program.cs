/*
 * Runs one MonoBehaviour script from the command line. The first argument names a type in the
 * assembly that holds LauncherController, and each further name=value argument is stored as a
 * string in the public field of that name. Scene.Play then calls Awake and Start and steps the
 * coroutines. For the launcher, if the scene ends without Application.Quit and Play is enabled, a
 * line read from standard input clicks Play and Scene.Run steps what the click started.
 */
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Plays one script as Unity would:
//   dotnet run --project example -- <ScriptClass> [field=value ...]
public static class Program
{
    public static int Main(string[] args)
    {
        Type type = args.Length > 0 ? typeof(LauncherController).Assembly.GetType(args[0]) : null;
        if (type == null || !type.IsSubclassOf(typeof(MonoBehaviour)))
        {
            Console.Error.WriteLine("[Example] Usage: dotnet run --project example -- <GameManifestTester|GameZipDownloadTester|GameInstallAndLaunchTester|LauncherController> [field=value ...]");
            return 1;
        }

        // -------------------------
        // The Inspector's part
        // -------------------------
        MonoBehaviour script = (MonoBehaviour)Activator.CreateInstance(type);
        foreach (string arg in args[1..])
        {
            // Splitting into at most two parts keeps any later '=' inside the value; an argument
            // without '=' gives one part and is rejected below.
            string[] pair = arg.Split('=', 2);
            FieldInfo field = pair.Length == 2 ? type.GetField(pair[0]) : null;
            if (field == null)
            {
                Console.Error.WriteLine("[Example] No public field for: " + arg);
                return 1;
            }
            field.SetValue(script, pair[1]);
        }

        LauncherController launcher = script as LauncherController;
        if (launcher != null)
        {
            launcher.statusText = new TMP_Text();
            launcher.progressBar = new Slider();
            launcher.playButton = new Button();
        }

        // -------------------------
        // Play, then the Play button
        // -------------------------
        bool quit = Scene.Play(script);
        if (!quit && launcher != null && launcher.playButton.interactable)
        {
            Console.WriteLine("[Example] Play is ready: press Enter to play.");
            if (Console.ReadLine() != null)
            {
                launcher.playButton.onClick.Invoke();
                Scene.Run();
            }
        }
        return 0;
    }
}
