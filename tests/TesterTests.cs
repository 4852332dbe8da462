/*
 * Plays the three tester scripts against the Host and checks their logs and the files they leave.
 * Manifest serves a zip with one entry plus a game manifest for 1.0.4 with minAllowed 1.0.2 and
 * returns its URL, using a given sha256 in place of the real hash when one is passed. Download
 * bypasses the network by copying the zip into the Downloads folder under the data folder. It
 * returns the versioned Game folder that the install tests expect the game to end up in.
 */
using System.IO;
using Xunit;

public class TesterTests
{
    private static string Manifest(Host host, string sha256 = null)
    {
        string sha = host.Zip("game/MelvaTro-1.0.4.zip", "MelvaTro/MelvaTro.exe");
        host.Manifest("game/manifest.json", "1.0.4", "1.0.2", "game/MelvaTro-1.0.4.zip", sha256 ?? sha);
        return host.Url + "game/manifest.json";
    }

    // -------------------------
    // GameManifestTester
    // -------------------------
    [Fact]
    public void ManifestTesterLogsTheManifest()
    {
        using Host host = new Host();
        string url = Manifest(host);

        string log = host.Play(new GameManifestTester { GameManifestUrl = url });

        Assert.Contains("latest=1.0.4 minAllowed=1.0.2", log);
        Assert.Contains("win.url=" + host.Url + "game/MelvaTro-1.0.4.zip", log);
    }

    [Fact]
    public void ManifestTesterLogsTheResponseCodeOfAFailure()
    {
        using Host host = new Host();

        // No manifest is written, so the host answers 404.
        string log = host.Play(new GameManifestTester { GameManifestUrl = host.Url + "game/manifest.json" });

        Assert.Contains("[GameManifestTester] ERROR", log);
        Assert.Contains("Response Code: 404", log);
    }

    // -------------------------
    // GameZipDownloadTester
    // -------------------------
    [Fact]
    public void ZipDownloadTesterSavesTheZipAndChecksItsSha256()
    {
        using Host host = new Host();

        string log = host.Play(new GameZipDownloadTester { GameManifestUrl = Manifest(host) });

        Assert.Contains("SHA256 OK", log);
        Assert.Equal(File.ReadAllBytes(Path.Combine(host.Served, "game", "MelvaTro-1.0.4.zip")),
            File.ReadAllBytes(Path.Combine(host.MelvaTro, "Downloads", "MelvaTro-1.0.4.zip")));
    }

    [Fact]
    public void ZipDownloadTesterLogsAMismatch()
    {
        using Host host = new Host();

        // The manifest's sha256 is replaced by 64 zeros instead of the real hash, and the test
        // expects the mismatch to leave no saved zip.
        string log = host.Play(new GameZipDownloadTester { GameManifestUrl = Manifest(host, new string('0', 64)) });

        Assert.Contains("SHA256 MISMATCH", log);
        Assert.DoesNotContain("SHA256 OK", log);
        Assert.False(File.Exists(Path.Combine(host.MelvaTro, "Downloads", "MelvaTro-1.0.4.zip")));
    }

    // -------------------------
    // GameInstallAndLaunchTester
    // -------------------------
    private static string Download(Host host, string entry)
    {
        // The zip is written to Served only to be copied from there. No field is set on the
        // install tester, and the file reaches Downloads without any request to the host.
        host.Zip("MelvaTro-1.0.4.zip", entry);
        string downloads = Directory.CreateDirectory(Path.Combine(host.MelvaTro, "Downloads")).FullName;
        File.Copy(Path.Combine(host.Served, "MelvaTro-1.0.4.zip"), Path.Combine(downloads, "MelvaTro-1.0.4.zip"));
        return Path.Combine(host.MelvaTro, "Game", "1.0.4");
    }

    [Fact]
    public void InstallTesterInstallsAndStartsTheGame()
    {
        using Host host = new Host();
        string installDir = Download(host, "MelvaTro/MelvaTro.exe");

        host.Play(new GameInstallAndLaunchTester());

        Assert.Equal("1.0.4", File.ReadAllText(Path.Combine(installDir, "installed_version.txt")));
        Assert.True(Host.Started(Path.Combine(installDir, "MelvaTro.exe")));
    }

    [Fact]
    public void InstallTesterBlocksAnEntryThatClimbsOut()
    {
        using Host host = new Host();
        // The entry ../x would resolve one level above the folder it is extracted into; the test
        // expects it to be blocked and absent from TempInstall.
        Download(host, "../x");

        string log = host.Play(new GameInstallAndLaunchTester());

        Assert.Contains("Blocked unsafe zip entry: ../x", log);
        Assert.False(File.Exists(Path.Combine(host.MelvaTro, "TempInstall", "x")));
    }
}
