/*
 * Drives the launcher end to end against a Host. Each test serves launcher and game manifests and
 * zips, plays the launcher with Host.Play, then checks its status text, the Play button, installed
 * files, started executables and the paths it requested. A Play click is made by invoking the
 * button's listeners and calling Scene.Run to step the coroutines they leave running. Offline
 * cases point both manifest URLs at a port with no listener.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LauncherTests
{
    // The launcher as the example sets it up: its manifests on the host (launcher 1.0.0, no update), stand-in UI.
    private static LauncherController Launcher(Host host)
    {
        // The launcher zip named here is never served, so only the manifest itself exists on the
        // host.
        host.Manifest("launcher/manifest.json", "1.0.0", "1.0.0", "launcher/MelvaTroLauncher-1.0.0.zip", "");
        return new LauncherController
        {
            launcherManifestUrl = host.Url + "launcher/manifest.json",
            gameManifestUrl = host.Url + "online/manifest.json",
            statusText = new TMP_Text(),
            progressBar = new Slider(),
            playButton = new Button()
        };
    }

    /// <summary>
    /// The zip entry sits in one top-level folder, yet the tests look for the exe directly in
    /// GameDir/&lt;version&gt;, so that folder is expected to be stripped on install.
    /// </summary>
    private static void Game(Host host, string latest, string minAllowed = "1.0.0")
    {
        string zip = "online/MelvaTro-" + latest + ".zip";
        host.Manifest("online/manifest.json", latest, minAllowed, zip, host.Zip(zip, "MelvaTroOnline/MelvaTroOnline.exe"));
    }

    private static string GameDir(Host host) => Path.Combine(host.MelvaTro, "MelvaTro Online");

    // -------------------------
    // Install and Play
    // -------------------------
    [Fact]
    public void InstallsTheGameAndPlayStartsItAndQuits()
    {
        using Host host = new Host();
        Game(host, "1.0.4");
        LauncherController launcher = Launcher(host);

        host.Play(launcher);

        Assert.Equal("1.0.4", File.ReadAllText(Path.Combine(GameDir(host), "installed_version.txt")));
        Assert.Equal("Status: Ready", launcher.statusText.text);
        Assert.True(launcher.playButton.interactable);

        launcher.playButton.onClick.Invoke();
        // Run returning true means the Play click led to Application.Quit.
        Assert.True(Scene.Run());
        Assert.True(Host.Started(Path.Combine(GameDir(host), "1.0.4", "MelvaTroOnline.exe")));
    }

    // -------------------------
    // Launcher self-update
    // -------------------------
    [Fact]
    public void NewerLauncherIsInstalledAndStartedInsteadOfTheGame()
    {
        using Host host = new Host();
        LauncherController launcher = Launcher(host);
        string sha = host.Zip("launcher/MelvaTroLauncher-1.0.1.zip", "MelvaTroLauncher/MelvaTroLauncher.exe");
        // This overwrites the manifest that Launcher just wrote, so the order of these two calls
        // matters.
        host.Manifest("launcher/manifest.json", "1.0.1", "1.0.0", "launcher/MelvaTroLauncher-1.0.1.zip", sha);

        host.Play(launcher);

        Assert.True(host.Quit);
        Assert.True(Host.Started(Path.Combine(host.MelvaTro, "MelvaTro Launcher", "1.0.1", "MelvaTroLauncher.exe")));
        // The absence of a game manifest request shows the launcher stopped after starting its
        // update.
        Assert.DoesNotContain("/online/manifest.json", host.Requests);
    }

    // -------------------------
    // Versions
    // -------------------------
    [Fact]
    public void CurrentInstallIsNotDownloadedAgain()
    {
        using Host host = new Host();
        Game(host, "1.0.4");
        host.Play(Launcher(host));
        // Cleared so that only the second launch's requests are checked.
        host.Requests.Clear();

        LauncherController launcher = Launcher(host);
        host.Play(launcher);

        Assert.DoesNotContain("/online/MelvaTro-1.0.4.zip", host.Requests);
        Assert.Equal("Status: Ready", launcher.statusText.text);
    }

    [Fact]
    public void InstallBelowMinAllowedIsReplaced()
    {
        using Host host = new Host();
        Game(host, "1.0.0");
        host.Play(Launcher(host));
        // Serving 1.0.4 with minAllowed 1.0.2 makes the installed 1.0.0 too old.
        Game(host, "1.0.4", "1.0.2");

        string log = host.Play(Launcher(host));

        Assert.Contains("Update required (min 1.0.2)", log);
        Assert.Equal("1.0.4", File.ReadAllText(Path.Combine(GameDir(host), "installed_version.txt")));
        Assert.True(Directory.Exists(Path.Combine(GameDir(host), "1.0.4")));
    }

    [Fact]
    public void VersionsCompareByNumber()
    {
        using Host host = new Host();
        Game(host, "1.0.4");
        LauncherController launcher = Launcher(host);
        // Compared as text, 1.9.0 would sort after 1.10.0 because '9' > '1'. Compared by number,
        // 10 > 9, so the older 1.9.0 zip must not be fetched.
        launcher.launcherVersion = "1.10.0";
        host.Manifest("launcher/manifest.json", "1.9.0", "1.0.0", "launcher/MelvaTroLauncher-1.9.0.zip", "");

        host.Play(launcher);

        Assert.DoesNotContain("/launcher/MelvaTroLauncher-1.9.0.zip", host.Requests);
        Assert.Equal("Status: Ready", launcher.statusText.text);
    }

    // -------------------------
    // Offline
    // -------------------------
    private static void Offline(LauncherController launcher)
    {
        // FreePort releases the port it found, so nothing answers there, as with a host that is
        // down.
        string down = "http://127.0.0.1:" + Host.FreePort();
        launcher.launcherManifestUrl = down + "/launcher/manifest.json";
        launcher.gameManifestUrl = down + "/online/manifest.json";
    }

    [Fact]
    public void InstalledGamePlaysOffline()
    {
        using Host host = new Host();
        Game(host, "1.0.4");
        host.Play(Launcher(host));

        LauncherController launcher = Launcher(host);
        Offline(launcher);
        host.Play(launcher);

        Assert.True(launcher.playButton.interactable);
        launcher.playButton.onClick.Invoke();
        Assert.True(Scene.Run());
        Assert.True(Host.Started(Path.Combine(GameDir(host), "1.0.4", "MelvaTroOnline.exe")));
    }

    // -------------------------
    // Failures leave Play disabled
    // -------------------------
    [Theory]
    [InlineData("sha256", "Status: SHA256 mismatch! Re-download required.")]
    [InlineData("zip", "Status: Download failed (file missing).")]
    [InlineData("url", "Status: Manifest invalid (missing fields).")]
    [InlineData("server", "Status: Manifest error: ")]
    public void FailureLeavesPlayDisabled(string broken, string status)
    {
        using Host host = new Host();
        string sha = host.Zip("online/MelvaTro-1.0.4.zip", "MelvaTroOnline/MelvaTroOnline.exe");
        // Each case breaks one thing. In sha256, the manifest serves 64 zeros as the hash. In zip,
        // it names a file that gives 404. In url, it drops the url key. In server, both manifests
        // point at a closed port.
        string zip = broken == "zip" ? "online/missing.zip" : broken == "url" ? null : "online/MelvaTro-1.0.4.zip";
        host.Manifest("online/manifest.json", "1.0.4", "1.0.0", zip, broken == "sha256" ? new string('0', 64) : sha);
        LauncherController launcher = Launcher(host);
        if (broken == "server")
            Offline(launcher);

        host.Play(launcher);

        // StartsWith is used because in the server case the status goes on with an error message
        // that varies.
        Assert.StartsWith(status, launcher.statusText.text);
        Assert.False(launcher.playButton.interactable);
    }
}
