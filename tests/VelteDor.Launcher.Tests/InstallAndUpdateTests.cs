/*
 * Tests the first-run install check, the removal of the downloaded launcher, and ServerUpdater
 * against a local channel that publishes signed releases. The update test follows three releases
 * in turn: one installs, one is already current, and one only drops a file. The theory checks that
 * a tampered manifest, a manifest from another platform's channel, or a file hash that doesn't
 * match installs nothing.
 */
namespace VelteDor.Launcher.Tests;

public sealed class InstallAndUpdateTests
{
    /// <summary>
    /// The test checks afterwards that the last three entries were neither installed nor allowed to
    /// replace the player's own files.
    /// </summary>
    private static readonly Dictionary<string, string> Package = new()
    {
        ["server/VelteDor.Server"] = "server 1",
        ["gateway/VelteDor.Gateway"] = "gateway 1",
        // The player's own files, which no release may overwrite.
        ["config.json"] = "{\"from\":\"update\"}",
        ["data/planted.txt"] = "planted",
        ["server/server.env"] = "DB_CONNECTION_STRING=planted",
    };

    [Fact]
    public void AnInstalledFolderIsRecognisedAndTheCopyItWasStartedFromIsRemoved()
    {
        var paths = new LauncherPaths(Support.NewFolder());
        // A folder counts as installed once its data folder exists.
        Assert.False(FirstRunInstall.LooksInstalled(paths));
        Directory.CreateDirectory(paths.DataDir);
        Assert.True(FirstRunInstall.LooksInstalled(paths));

        var download = Path.Combine(Support.NewFolder(), FirstRunInstall.LauncherExeName);
        File.WriteAllText(download, "the downloaded launcher");
        // The installed-from argument followed by the download's path makes the launcher delete
        // that file. The deletion may finish after the call returns, so the test waits up to 6
        // seconds.
        FirstRunInstall.CleanUpInstaller([FirstRunInstall.InstalledFromArgument, download]);
        Assert.True(Support.WaitFor(() => !File.Exists(download), 6));
    }

    [Fact]
    public void UpdateInstallsASignedReleaseStampsItsVersionAndRemovesDroppedFiles()
    {
        using var channel = new LocalChannel();
        channel.Publish("2026.12.13", Package, sql: new() { ["0002_notices.sql"] = "SELECT 1;" });
        var root = Support.NewFolder();
        var paths = new LauncherPaths(root);
        // A launcher state file, a file from the last release and a file added by hand are set up
        // to see what the update leaves alone.
        File.WriteAllText(paths.LauncherStateFile, "{}");
        Directory.CreateDirectory(Path.Combine(root, "tools"));
        File.WriteAllText(Path.Combine(root, "tools", "dropped.txt"), "from the last release");
        File.WriteAllText(Path.Combine(root, "tools", "mine.txt"), "added by hand");
        // KnownFiles lists what the last release installed. mine.txt is not in it, so it survives
        // the update.
        new UpdateState { KnownFiles = ["tools/dropped.txt"] }.Save(paths.UpdateStateFile);
        var said = new List<string>();

        var updater = new ServerUpdater(paths, said.Add, channel.BaseUrl);
        // On failure, the messages the updater gave show why.
        Assert.True(updater.TryUpdate(), string.Join("\n", said));
        Assert.Equal(UpdateOutcome.Updated, updater.Outcome);
        Assert.Equal("server 1", File.ReadAllText(paths.ServerExe));
        Assert.Equal("gateway 1", File.ReadAllText(paths.GatewayExe));
        Assert.Equal("2026.12.13", ServerVersion.Read(paths).Version);
        Assert.True(File.Exists(Path.Combine(paths.SqlDir, "0002_notices.sql")));
        // SQL scripts in the release land in the SQL folder and are listed for the caller.
        Assert.Equal("0002_notices.sql", Assert.Single(updater.SqlScripts).Name);

        Assert.Equal("{}", File.ReadAllText(paths.LauncherStateFile));
        Assert.False(File.Exists(Path.Combine(paths.DataDir, "planted.txt")));
        Assert.False(File.Exists(paths.ServerEnvFile));
        Assert.False(File.Exists(Path.Combine(root, "tools", "dropped.txt")));
        Assert.True(File.Exists(Path.Combine(root, "tools", "mine.txt")));

        var again = new ServerUpdater(paths, said.Add, channel.BaseUrl);
        // The same version again makes TryUpdate return false with the outcome UpToDate.
        Assert.False(again.TryUpdate());
        Assert.Equal(UpdateOutcome.UpToDate, again.Outcome);

        // A release that only drops a file has nothing to download, and still removes it.
        channel.Publish("2026.12.14", Package.Where(f => f.Key != "gateway/VelteDor.Gateway").ToDictionary(f => f.Key, f => f.Value));
        var dropping = new ServerUpdater(paths, said.Add, channel.BaseUrl);
        // It reports UpToDate because nothing was downloaded, yet the gateway file is still
        // removed.
        Assert.False(dropping.TryUpdate());
        Assert.Equal(UpdateOutcome.UpToDate, dropping.Outcome);
        Assert.False(File.Exists(paths.GatewayExe));
    }

    [Theory]
    [InlineData("tampered", UpdateOutcome.Rejected)]
    [InlineData("other platform", UpdateOutcome.Rejected)]
    [InlineData("wrong hash", UpdateOutcome.UpdateFailed)]
    public void UpdateRefusesWhatDoesNotVerifyAndTouchesNothing(string fault, UpdateOutcome expected)
    {
        using var channel = new LocalChannel();
        // The other-platform case publishes under the Windows channel, and the wrong-hash case
        // gives the gateway a hash that can't match its content.
        var manifest = channel.Publish("2026.12.13", Package,
            channel: fault == "other platform" ? "server-windows" : "server-linux",
            hashes: fault == "wrong hash" ? new() { ["gateway/VelteDor.Gateway"] = new string('0', 64) } : null);
        // One space appended after signing breaks the signature while the JSON stays valid.
        if (fault == "tampered")
            File.WriteAllBytes(Path.Combine(channel.Folder, "server-linux", "manifest.json"),
                manifest.Concat(new byte[] { (byte)' ' }).ToArray());
        var paths = new LauncherPaths(Support.NewFolder());

        var updater = new ServerUpdater(paths, _ => { }, channel.BaseUrl);
        // Signature and platform problems give Rejected, a hash mismatch gives UpdateFailed, and
        // in every case neither the server binary nor the version file is written.
        Assert.False(updater.TryUpdate());
        Assert.Equal(expected, updater.Outcome);
        Assert.False(File.Exists(paths.ServerExe));
        Assert.False(File.Exists(paths.VersionFile));
    }
}
