/*
 * Drives one ServerController that every test in the "controller" collection shares. The fixture
 * bundles the database, prepares the controller once, collects its log lines under a lock, and
 * shuts it down when the collection ends. The tests start and stop the server and gateway
 * processes, let the watchdog restart a killed server, change ranks, wipe the world and publish to
 * the public list. Results are read back through the log, server.env and the database. Each test
 * leaves the server stopped and hosting off for the next.
 */
using System.Text.Json;
using VelteDor.Shared.Protocol;

namespace VelteDor.Launcher.Tests;

/// <summary>
/// The launcher as the window drives it: one ServerController over the test folder, prepared from
/// the stand-in update channel with the bundled database, as a first start would.
/// </summary>
public sealed class ControllerFixture : IDisposable
{
    /// <summary>
    /// Written by the Log handler and read by Saw, possibly on different threads, so both take the
    /// lock.
    /// </summary>
    private readonly List<string> _log = new();

    public ControllerFixture()
    {
        Support.BundlePostgres(AppContext.BaseDirectory);
        Controller = new ServerController();
        Controller.Log += line => { lock (_log) _log.Add(line); };
        // A failed Prepare reports its error together with every log line so far.
        Assert.True(Controller.Prepare(out var error), error + "\n" + string.Join("\n", _log));
    }

    public ServerController Controller { get; }

    public LauncherPaths Paths { get; } = new();

    /// <summary>
    /// Read from server.env on every access, so it follows anything the controller saves there.
    /// </summary>
    public string ConnectionString => new ServerEnvFile(Paths.ServerEnvFile).Get("DB_CONNECTION_STRING")!;

    public bool Saw(string text)
    {
        lock (_log) return _log.Any(line => line.Contains(text));
    }

    public Guid AddAccount(UserRole role)
    {
        var id = Guid.NewGuid();
        // A random PlayerId and a name built from the id keep rows from clashing in the shared
        // database.
        Support.Scalar(ConnectionString,
            "INSERT INTO \"Accounts\" (\"AccountId\", \"PlayerId\", \"Username\", \"Role\") VALUES (@p0, @p1, @p2, @p3)",
            id, new Random().Next(), "player-" + id.ToString("N"), (int)role);
        return id;
    }

    public void Dispose() => Controller.ShutDown();
}

/// <summary>
/// Ties the fixture to one collection, so its tests share a single controller and run one at a
/// time.
/// </summary>
[CollectionDefinition("controller")]
public sealed class ControllerCollection : ICollectionFixture<ControllerFixture>
{
}

[Collection("controller")]
public sealed class ControllerTests(ControllerFixture fixture)
{
    private ServerController Controller => fixture.Controller;

    [Fact]
    public void StartRunsBothStandInsTheWatchdogRestartsADeadServerAndStopStopsThem()
    {
        Assert.True(Controller.Start(out var error), error);
        Assert.True(Controller.IsRunning);
        // Gives both processes up to 5 seconds to report in the log that they are ready.
        Assert.True(Support.WaitFor(() => fixture.Saw("[gateway] listening on") && fixture.Saw("[server] sector 1"), 5));

        // Kills the server process by its path, outside the controller, so the watchdog has to
        // notice it.
        Support.Run("pkill", $"-f \"{fixture.Paths.ServerExe}\"");
        Assert.True(Support.WaitFor(() => fixture.Saw("The server stopped on its own"), 15));
        // The watchdog gets up to 30 seconds to bring the server back.
        Assert.True(Support.WaitFor(() => Controller.IsRunning, 30));

        Controller.Stop();
        Assert.False(Controller.IsRunning);

        // A gateway gone within the first moment has its lines passed on before the error returns.
        var gateway = File.ReadAllBytes(fixture.Paths.GatewayExe);
        var lines = new List<string>();
        try
        {
            // A shell script that writes one line to stderr and exits with code 3 takes the
            // gateway's place.
            File.WriteAllText(fixture.Paths.GatewayExe, "#!/bin/sh\necho 'gateway: cannot read settings' >&2\nexit 3\n");
            // A slow reader, as writing each line to the log file is, must not lose the race.
            var supervisor = new ProcessSupervisor(fixture.Paths) { Output = line => { Thread.Sleep(100); lock (lines) lines.Add(line); } };
            Assert.False(supervisor.StartGateway(out error));
            Assert.Equal("The gateway stopped as soon as it started (exit code 3).", error);
            lock (lines) Assert.Contains("gateway: cannot read settings", lines);
        }
        finally
        {
            File.WriteAllBytes(fixture.Paths.GatewayExe, gateway);
        }
    }

    [Fact]
    public void RanksChangeExceptDeveloperAndUnknownAccountsAndAnAdminIsRecorded()
    {
        var id = fixture.AddAccount(UserRole.Player);

        Assert.True(Controller.SetRole(id, UserRole.Admin, out var error), error);
        Assert.Equal("Admin", Assert.Single(Controller.ListPlayers(), p => p.AccountId == id).Role.Name);
        // Granting Admin also records the account id in server.env.
        Assert.Equal(id.ToString(), new ServerEnvFile(fixture.Paths.ServerEnvFile).Get("SERVER_ADMIN_ACCOUNT_ID"));

        // Developer cannot be granted, and an id with no account row is refused.
        Assert.False(Controller.SetRole(id, UserRole.Developer, out error));
        Assert.Equal("The Developer rank cannot be granted from the launcher.", error);
        Assert.False(Controller.SetRole(Guid.NewGuid(), UserRole.Moderator, out error));
        Assert.Equal("That player has never joined this server.", error);

        // Naming an admin by account name drops the id an earlier grant left.
        Controller.SetAdminAccount(" host ");
        // The name is stored trimmed.
        Assert.Equal("host", Controller.AdminAccount);
        Assert.Null(new ServerEnvFile(fixture.Paths.ServerEnvFile).Get("SERVER_ADMIN_ACCOUNT_ID"));
    }

    [Fact]
    public void WipeIsRefusedWhileRunningAndKeepsStaff()
    {
        var player = fixture.AddAccount(UserRole.Player);
        var banned = fixture.AddAccount(UserRole.Banned);
        var staff = fixture.AddAccount(UserRole.Moderator);
        // A storage container for the player and a spawned entity give the wipe some world data to
        // remove.
        Support.Scalar(fixture.ConnectionString, "INSERT INTO \"StorageContainers\" (\"AccountId\") VALUES (@p0)", player);
        Support.Scalar(fixture.ConnectionString, "INSERT INTO world_spawned_entities (sector_id) VALUES (1)");

        Assert.True(Controller.Start(out var error), error);
        Assert.False(Controller.WipeWorld(out error));
        Assert.Equal("Stop the server first.", error);
        Controller.Stop();

        // Once the server is stopped, the wipe removes player and banned accounts but keeps staff,
        // empties the spawned entities and leaves the binaries installed.
        Assert.True(Controller.WipeWorld(out error), error);
        var left = Controller.ListPlayers().Select(p => p.AccountId).ToList();
        Assert.DoesNotContain(player, left);
        Assert.DoesNotContain(banned, left);
        Assert.Contains(staff, left);
        Assert.Equal(0L, Support.Scalar(fixture.ConnectionString, "SELECT count(*) FROM world_spawned_entities"));
        Assert.True(Controller.HasBinaries);
    }

    [Fact]
    public void PublishNeedsHostingAndPublishAndUnpublishReachThePublicList()
    {
        Assert.False(Controller.Publish(out var error));
        Assert.StartsWith("Open the gates first.", error);

        // Turning hosting on gives a join code, and the log check at the end shows it also
        // forwarded the gateway port.
        Controller.EnableHosting();
        try
        {
            Assert.Matches("^[A-Z]{3,6}-[A-Z0-9]{2,4}-[A-Z0-9]{2,4}$", Controller.JoinCode);
            // The tags text is parsed into pvp and mining, as the list entry shows.
            Assert.True(Controller.SaveIdentity("Listing test", "#pvp, mining", out error), error);
            Assert.True(Controller.Publish(out error), error);
            var listed = Assert.Single(PublicList(), e => e.GetProperty("joinCode").GetString() == Controller.JoinCode);
            Assert.Equal("Listing test", listed.GetProperty("name").GetString());
            Assert.Equal(["pvp", "mining"], listed.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));

            Assert.True(Controller.Unpublish(out error), error);
            Assert.DoesNotContain(PublicList(), e => e.GetProperty("name").GetString() == "Listing test");
        }
        finally
        {
            Controller.DisableHosting();
        }
        Assert.Null(Controller.JoinCode);
        // Turning hosting off removes the router forwarding and says so in the log.
        Assert.True(fixture.Saw($"The router no longer forwards port {Controller.GatewayPort}."));
    }

    /// <summary>
    /// Reads the entries that the publishing service wrote to the run folder.
    /// </summary>
    private static List<JsonElement> PublicList()
        => JsonDocument.Parse(File.ReadAllText(Path.Combine(Support.RunDir, "public-list.json"))).RootElement.EnumerateArray().ToList();
}
