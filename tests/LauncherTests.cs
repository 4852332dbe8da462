using System.IO;
using TMPro;
using UnityEngine.UI;
using Xunit;

public class LauncherTests
{
    private static LauncherController Launcher(Host host)
    {
        LauncherController launcher = new LauncherController
        {
            launcherManifestUrl = host.Url + "launcher/manifest.json",
            gameManifestUrl = host.Url + "online/manifest.json",
            statusText = new TMP_Text(),
            progressBar = new Slider(),
            playButton = new Button()
        };
        Directory.CreateDirectory(Path.Combine(host.Served, "launcher"));
        host.Manifest("launcher/manifest.json", "1.0.0", "1.0.0", "launcher/MelvaTroLauncher-1.0.0.zip", "");
        return launcher;
    }

    // -------------------------
    // Install and Play
    // -------------------------
    [Fact]
    public void InstallsTheGameAndEnablesPlay()
    {
        using Host host = new Host();
        string sha = host.Zip("online/MelvaTro-1.0.4.zip", "MelvaTroOnline/MelvaTroOnline.exe");
        host.Manifest("online/manifest.json", "1.0.4", "1.0.0", "online/MelvaTro-1.0.4.zip", sha);
        LauncherController launcher = Launcher(host);

        host.Play(launcher);

        string game = Path.Combine(host.MelvaTro, "MelvaTro Online");
        Assert.True(File.Exists(Path.Combine(game, "1.0.4", "MelvaTroOnline.exe")));
        Assert.Equal("1.0.4", File.ReadAllText(Path.Combine(game, "installed_version.txt")));
        Assert.Equal("Status: Ready", launcher.statusText.text);
        Assert.True(launcher.playButton.interactable);
    }
}
