/*
 * Checks small rules of launcher parts in isolation: tag parsing, the server.env reader and
 * writer, launcher state and its move from the legacy file, the version lookup, update signature
 * errors, private-address and free-port checks, log rolling, and crash-report redaction and
 * limits. Most tests work in a new folder from Support.NewFolder. The last one reads the reports
 * the crash endpoint wrote to the run folder.
 */
using System.Text;

namespace VelteDor.Launcher.Tests;

public sealed class RuleTests
{
    [Fact]
    public void TagsSplitOnAnySeparatorDropPunctuationAndDuplicatesAndStopAtSix()
    {
        // Tags split on '#', commas, spaces and semicolons, and '!' is dropped. Duplicates are
        // compared without case and the first spelling stays, so PvP goes because pvp came first.
        Assert.Equal(["pvp", "Mining", "trade"], ServerController.ParseTags("#pvp, Mining  trade;PvP!"));
        // Eight tags give six.
        Assert.Equal(6, ServerController.ParseTags("a b c d e f g h").Count);
        Assert.Empty(ServerController.ParseTags("  "));
    }

    [Fact]
    public void ServerEnvFileKeepsCommentsAndReadsBlankAsMissing()
    {
        var path = Path.Combine(Support.NewFolder(), "server.env");
        File.WriteAllText(path, "# keep me\nDB_USER=game\nDB_PASS=\n\n# and me\n");
        var env = new ServerEnvFile(path);
        // DB_PASS is present but empty, and Get treats that as missing.
        Assert.Null(env.Get("DB_PASS"));
        // Keys match regardless of case.
        Assert.Equal("game", env.Get("db_user"));

        // Values may contain '='; reading back shows only the first '=' splits the key from the
        // value.
        env.Set("DB_USER", "other=with=equals");
        env.Set("NEW_KEY", "1");
        env.Save();
        // Save keeps comments, blank lines and order, changes values where they stand and appends
        // new keys at the end.
        Assert.Equal(["# keep me", "DB_USER=other=with=equals", "DB_PASS=", "", "# and me", "NEW_KEY=1"], File.ReadAllLines(path));
        Assert.Equal("other=with=equals", new ServerEnvFile(path).Get("DB_USER"));
    }

    [Fact]
    public void LauncherStateMovesTheLegacyFileOnceAndAnUnreadableFileGivesDefaults()
    {
        var paths = new LauncherPaths(Support.NewFolder());
        Directory.CreateDirectory(paths.DataDir);
        File.WriteAllText(paths.LegacyStateFile, "{\"gatewayPort\": 9001, \"joinCode\": \"OLD-AB-CD\"}");

        // Where the new file cannot be written, the old one stays for a later start.
        Support.Run("chmod", $"555 \"{paths.Root}\"");
        // With the root made read-only, the settings still load from the legacy file.
        Assert.Equal(9001, LauncherState.Load(paths.LauncherStateFile, paths.LegacyStateFile).GatewayPort);
        Assert.True(File.Exists(paths.LegacyStateFile));
        Support.Run("chmod", $"755 \"{paths.Root}\"");

        // Once write access is back, loading moves the legacy file into the new state file and
        // deletes it.
        var state = LauncherState.Load(paths.LauncherStateFile, paths.LegacyStateFile);
        Assert.Equal(9001, state.GatewayPort);
        Assert.False(File.Exists(paths.LegacyStateFile));
        Assert.Contains("9001", File.ReadAllText(paths.LauncherStateFile));

        File.WriteAllText(paths.LauncherStateFile, "{ not json");
        var fresh = LauncherState.Load(paths.LauncherStateFile, paths.LegacyStateFile);
        // Unparsable JSON gives the defaults: port 8081 and no join code.
        Assert.Equal(8081, fresh.GatewayPort);
        Assert.Null(fresh.JoinCode);
    }

    [Fact]
    public void ServerVersionReadsVersionTxtFirstThenTheUpdateState()
    {
        var paths = new LauncherPaths(Support.NewFolder());
        Assert.False(ServerVersion.Read(paths).IsKnown);

        // Spaces around the version in the update state are trimmed.
        new UpdateState { LastVersion = " 2026.11.02 " }.Save(paths.UpdateStateFile);
        // A version.txt that says unknown doesn't count, so Read falls back to the update state.
        File.WriteAllText(paths.VersionFile, "# stamp\nversion=unknown\n");
        Assert.Equal("2026.11.02", ServerVersion.Read(paths).Version);

        // Once Write has stamped a version and a channel, Read prefers version.txt.
        Assert.True(ServerVersion.Write(paths.VersionFile, "2026.12.13", "server-linux"));
        var read = ServerVersion.Read(paths);
        Assert.Equal("2026.12.13", read.Version);
        Assert.Equal("server-linux", read.Channel);
    }

    [Fact]
    public void AnUnreadableUpdateSignatureIsRefused()
    {
        // Text that isn't base64 gets its own message. A well-formed but wrong 256-byte signature
        // fails verification with a different one.
        Assert.False(UpdateManifest.VerifySignature([1, 2, 3], "not base64!", EmbeddedUpdateKey.PublicKeyPem, out var error));
        Assert.Equal("The update signature was not readable.", error);
        Assert.False(UpdateManifest.VerifySignature([1, 2, 3], Convert.ToBase64String(new byte[256]), EmbeddedUpdateKey.PublicKeyPem, out error));
        Assert.StartsWith("The update did not come from", error);
    }

    [Fact]
    public void PrivateAddressesAndFreePorts()
    {
        // In the 172 range, .31 counts as private and .32 does not, and the 100.64 range counts
        // too. A public address, IPv6 loopback and text that isn't an address give false.
        Assert.True(NetworkInfo.IsPrivate("10.1.2.3"));
        Assert.True(NetworkInfo.IsPrivate("172.31.0.1"));
        Assert.False(NetworkInfo.IsPrivate("172.32.0.1"));
        Assert.True(NetworkInfo.IsPrivate("100.64.0.1"));
        Assert.False(NetworkInfo.IsPrivate("203.0.113.1"));
        Assert.False(NetworkInfo.IsPrivate("::1"));
        Assert.False(NetworkInfo.IsPrivate("not an address"));

        // The predicate picks 7779 out of the ports from 7777 upward. When it accepts none, the
        // start port comes back.
        Assert.Equal(7779, NetworkInfo.FindFreePort(7777, p => p == 7779));
        Assert.Equal(7777, NetworkInfo.FindFreePort(7777, _ => false));
    }

    [Fact]
    public void TheLogRollsPastTwoMegabytesAndIndentsContinuationLines()
    {
        var paths = new LauncherPaths(Support.NewFolder());
        Directory.CreateDirectory(paths.LogDir);
        // A log of exactly 2 MiB is moved whole to .old when Start runs.
        File.WriteAllText(paths.LauncherLogFile, new string('x', 2 * 1024 * 1024));

        LauncherLog.Start(paths);
        // CRLF and LF both split lines. The first gets an hh:mm:ss time and two spaces, and later
        // lines get ten spaces, so their text lines up under the first.
        LauncherLog.Write("first\r\nsecond\n");
        Assert.Equal(2 * 1024 * 1024, new FileInfo(paths.LauncherLogFile + ".old").Length);
        var lines = File.ReadAllLines(paths.LauncherLogFile);
        Assert.Matches(@"^\d\d:\d\d:\d\d  first$", lines[^2]);
        Assert.Equal("          second", lines[^1]);
    }

    [Fact]
    public void CrashReportsAreRedacted()
    {
        // Join codes and public IPv4 addresses are replaced, while private and loopback addresses
        // and ports are kept.
        Assert.Equal("code <join-code> from <public-ip> on 192.168.1.5:8081 and 127.0.0.1",
            CrashReporter.Redact("code NOVA-7K-Q2 from 203.0.113.9 on 192.168.1.5:8081 and 127.0.0.1"));
        Assert.Equal("<public-ip6> but ::1 and 12:30:45 stay", CrashReporter.Redact("2001:db8::7 but ::1 and 12:30:45 stay"));
        // The user-name check runs only for names longer than two characters.
        if (Environment.UserName.Length > 2)
            Assert.Equal("/home/<user>/x", CrashReporter.Redact($"/home/{Environment.UserName}/x"));
    }

    [Fact]
    public void CrashReportsGoOncePerProblemAndThreePerSession()
    {
        var file = Path.Combine(Support.RunDir, "crash-reports.jsonl");
        var marker = Guid.NewGuid().ToString("N");
        // A unique marker picks this test's reports out of the shared file.
        List<string> Received() => File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Contains(marker)).ToList() : [];

        // The first two reports share a first line and differ only in the stack, so they count as
        // one problem. With three allowed per session, "fourth" is never sent.
        CrashReporter.Report("test", $"{marker} first\n   at one place");
        CrashReporter.Report("test", $"{marker} first\n   at another place");
        CrashReporter.Report("test", $"{marker} second");
        CrashReporter.Report("test", $"{marker} third");
        CrashReporter.Report("test", $"{marker} fourth");

        Assert.True(Support.WaitFor(() => Received().Count >= 3, 10));
        // The one-second pause gives a late fourth report time to arrive before the count is
        // taken.
        Thread.Sleep(1000);
        var received = Received();
        Assert.Equal(3, received.Count);
        Assert.Single(received, l => l.Contains("first"));
        Assert.DoesNotContain(received, l => l.Contains("fourth"));
        // Each report carries server-launcher followed by the source given to Report.
        Assert.Contains("server-launcher/test", received[0]);
    }
}
