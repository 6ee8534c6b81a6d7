using System.Text;
using VelteDor.Shared.Protocol;

namespace VelteDor.Launcher;

/// <summary>
/// Everything a launcher is, minus the window.
/// </summary>
public sealed class ServerController
{
    private readonly LauncherPaths           _paths;
    private readonly PostgresController      _postgres;
    private readonly ProcessSupervisor       _supervisor;
    private readonly ServerEnvFile           _env;
    private readonly LauncherState           _state;

    public ServerController()
    {
        _paths = new LauncherPaths();
        _paths.EnsureWritableDirectories();

        _postgres   = new PostgresController(_paths);
        _supervisor = new ProcessSupervisor(_paths);
        _env        = new ServerEnvFile(_paths.ServerEnvFile);
        _state      = LauncherState.Load(_paths.LauncherStateFile, _paths.LegacyStateFile);

        string? overrideUrl = Environment.GetEnvironmentVariable("ZEROG_RENDEZVOUS_URL");
        if (!string.IsNullOrWhiteSpace(overrideUrl)) _rendezvous.BaseUrl = overrideUrl.Trim();

        _hosting.Rendezvous        = _rendezvous;
        _supervisor.Output         = line => Say(line);

        ReadInstalledVersion();
    }

    public event Action<string>? Log;

    private void Say(string message) => Log?.Invoke(message);

    private readonly HostingSetup      _hosting    = new();
    private readonly RendezvousClient _rendezvous = new();

    /// <summary>What name and tags this server is being advertised under.</summary>
    public string ServerName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_state.ServerName)) return _state.ServerName.Trim();
            string? legacy = _env.Get("SERVER_DISPLAY_NAME");
            if (!string.IsNullOrWhiteSpace(legacy)) return legacy.Trim();
            return DefaultServerName;
        }
    }

    /// <summary>
    /// What this server is called if nobody has typed a name - enough to tell two
    /// people's servers apart without anyone having to do anything.
    /// </summary>
    public string DefaultServerName
    {
        get
        {
            string admin = AdminAccount;
            return admin.Length > 0 ? $"{admin}'s server" : $"{Environment.UserName}'s server";
        }
    }

    /// <summary>The username that is promoted to Admin automatically, or empty.</summary>
    public string AdminAccount => _env.Get("SERVER_ADMIN_USERNAME") ?? string.Empty;

    /// <summary>Whether anyone has actually chosen a name, rather than inheriting the default.</summary>
    public bool HasChosenName => !string.IsNullOrWhiteSpace(_state.ServerName);

    /// <summary>
    /// Give the admin account to a username WITHOUT needing its id. Resolution happens
    /// on the server at login, so typing a name that does not exist yet is harmless -
    /// it simply takes effect when that person first connects.
    /// </summary>
    public void SetAdminAccount(string username)
    {
        string name = (username ?? string.Empty).Trim();

        // A stale id from an earlier explicit grant would quietly win over the name,
        // so clear it. SetRole() sets it again when someone is promoted by id.
        _env.Set("SERVER_ADMIN_USERNAME", name);
        // Cleared only when set, so an unchanged file is not rewritten with an empty id line.
        // Get() treats an empty value as missing, so "" here reads back as null.
        if (!string.IsNullOrWhiteSpace(_env.Get("SERVER_ADMIN_ACCOUNT_ID")))
            _env.Set("SERVER_ADMIN_ACCOUNT_ID", "");
        _env.Save();

        Say(name.Length > 0
            ? $"{name} will be Admin on this server from their next connection."
            : "Nobody is promoted automatically now. Existing Admins keep their rank.");
    }

    public List<DatabaseSetup.PlayerRow> ListPlayers()
        => new DatabaseSetup(ResolveConnectionString()).ListPlayers();

    public bool SetRole(Guid accountId, UserRole role, out string error)
    {
        if (role == UserRole.Developer)
        { error = "The Developer rank cannot be granted from the launcher."; return false; }

        var db = new DatabaseSetup(ResolveConnectionString());
        if (!db.SetRole(accountId, role, out error)) return false;

        if (role == UserRole.Admin)
        {
            _env.Set("SERVER_ADMIN_ACCOUNT_ID", accountId.ToString());
            _env.Save();
        }
        return true;
    }

    /// <summary>Clear the world from the database. Refused while the server is running.</summary>
    public bool WipeWorld(out string error)
    {
        error = string.Empty;
        if (_supervisor.ServerRunning)
        {
            error = "Stop the server first.";
            return false;
        }

        return new DatabaseSetup(ResolveConnectionString()).WipeWorld(out error);
    }

    public string LocalUrl   => $"ws://localhost:{_supervisor.GatewayPort}/ws";

    /// <summary>
    /// The short code a friend types. Null until the rendezvous service assigns one.
    /// </summary>
    public string? JoinCode => _rendezvous.IsRegistered ? _rendezvous.DisplayCode : null;
    public string? LanUrl { get; private set; }
    public string? PublicUrl { get; private set; }
    public HostingSetup.HostingMethod Method { get; private set; }

    public bool IsRunning         => _supervisor.AllRunning;
    public bool AllowRemotePlayers => _supervisor.AllowRemotePlayers;
    public int  GatewayPort       => _supervisor.GatewayPort;

    public bool HasBinaries => _paths.HasServerBinary && _paths.HasGatewayBinary;

    public string MissingBinariesMessage =>
        (_paths.HasServerBinary ? "" : $"not found: {_paths.ServerExe}\r\n") +
        (_paths.HasGatewayBinary ? "" : $"not found: {_paths.GatewayExe}\r\n") +
        "\r\nThese are downloaded on the first start, so this usually means the update " +
        "service could not be reached. Check the connection and open this again - it " +
        "will carry on from wherever it stopped.";

    // ----------------------------------------------------------- version

    private ServerVersion _version = new();

    /// <summary>The installed version.</summary>
    public string VersionText => _version.Version;

    /// <summary>
    /// What the server log opens with, so "which version did I start?" is answerable
    /// by reading the log rather than taking anyone's word for it.
    /// </summary>
    public string VersionLogLine =>
        _version.IsKnown
            ? "Server version " + _version.Version
            : HasBinaries ? "Server version unknown (this install predates version stamping)."
                          : "No server installed here yet - fetching one.";

    /// <summary>What the last automatic update check actually did - for a Settings line.</summary>
    public UpdateOutcome UpdateOutcome { get; private set; }

    /// <summary>Raised when the installed server changes, so the GUI can repaint.</summary>
    public event Action? VersionChanged;

    private void ReadInstalledVersion()
    {
        _version = ServerVersion.Read(_paths);
        VersionChanged?.Invoke();
    }

    /// <summary>Whether no database has been configured yet.</summary>
    public bool IsFirstRun => _env.Get("DB_CONNECTION_STRING") == null && _env.Get("DB_USER") == null;

    /// <summary>
    /// Everything that has to succeed before a server can be started. The GUI calls
    /// this off the UI thread and writes each line it returns into the log;
    /// returning false means "do not enable Start yet".
    ///
    /// Before the usual checks, this asks ServerUpdater to bring the server up to date.
    /// </summary>
    public bool Prepare(out string error)
    {
        error = string.Empty;
        _env.EnsureHeader();

        var updater = new ServerUpdater(_paths, msg => Say(msg));
        updater.TryUpdate();
        // Read again after TryUpdate because the update may have replaced the binaries and their
        // version stamp.
        _version = ServerVersion.Read(_paths);

        // ServerUpdater's CurrentVersion wins over the stamp read from disk. If the two disagree,
        // a fresh ServerVersion carrying only the updater's version replaces what was read.
        _version = _version.Version == updater.CurrentVersion
            ? _version
            : new ServerVersion { Version = updater.CurrentVersion };
        UpdateOutcome = updater.Outcome;
        VersionChanged?.Invoke();

        if (updater.LauncherReplaced)
            Say("The launcher itself was updated — close and reopen it when convenient.");

        if (!HasBinaries)
        {
            error = "This folder is missing part of the server." + Environment.NewLine +
                    Environment.NewLine + MissingBinariesMessage;
            return false;
        }

        if (!ConfigureDatabase(out error)) return false;
        if (!ConfigureIdentity(out error)) return false;

        // The env file is saved before DatabaseSetup is built, so the connection string that
        // ConfigureDatabase just wrote is on disk as well as in memory.
        _env.Save();

        var db = new DatabaseSetup(ResolveConnectionString());

        Say("Checking the database...");
        // The schema, the scripts and the seed all need a live connection, so the connection is
        // tested first to give one clear error instead of three confusing ones.
        if (!db.TestConnection(out string dbError))
        {
            error = "Could not reach the database:\r\n" + dbError;
            return false;
        }

        Say("Applying the database schema...");
        if (!db.ApplySchema(_paths.SchemaFile, out string schemaError))
        {
            error = "The database schema could not be applied:\r\n" + schemaError;
            return false;
        }

        var sql = new SqlScriptRunner(_paths, db, line => Say(line));

        // An empty database gets everything from schema.sql already, so the shipped
        // scripts are recorded as applied instead of being replayed.
        if (db.DatabaseWasCreated)
            sql.SeedFromSchema(_paths.SchemaFile, updater.SqlScripts);

        // Anything the update shipped that this database has not seen yet.
        if (!sql.ApplyPending(out string sqlError))
        {
            error = "A database update could not be applied:\r\n" + sqlError +
                    "\r\n\r\n" +
                    "The script was left in the sql folder and will be retried next start.";
            return false;
        }

        // Seeding runs only when reference data is missing, so an already seeded world is never
        // seeded twice on later starts.
        if (!db.HasReferenceData())
        {
            Say("Seeding the world (items, station, drop tables)...");
            if (!db.ApplySeed(_paths.SeedFile, out string seedError))
            {
                // A server with an empty world is still reachable. Say so, but do not
                // refuse to start.
                Say("WORLD SEEDING FAILED: " + seedError);
                Say("The server will start, but the world will be empty and the tutorial cannot");
                Say("be completed on it.");
            }
            else Say("World seeded.");
        }

        // Ports are chosen before RestoreHosting because registration advertises
        // _supervisor.GatewayPort and GamePort, and those must already be the ports that will
        // actually be bound.
        ApplyState();
        RestoreHosting();

        Say("Ready.");
        return true;
    }

    /// <summary>
    /// Bring the public side back up without anyone touching it - a quit-and-relaunch
    /// must leave the server joinable, not disconnected from its own directory.
    ///
    /// It reuses the same identity when the service will still accept it, so the join
    /// code keeps working across restarts. A new code is only issued when the service
    /// no longer accepts the old one.
    /// </summary>
    private void RestoreHosting()
    {
        if (!_state.AllowRemotePlayers) return;

        // Resume is tried only when both the id and the secret survive in the state file. Without
        // both, a new registration is the only option.
        if (!string.IsNullOrWhiteSpace(_state.RendezvousServerId)
            && !string.IsNullOrWhiteSpace(_state.RendezvousSecret)
            && _rendezvous.Resume(_state.RendezvousServerId, _state.RendezvousSecret,
                _state.JoinCode, out _))
        {
            Say($"Friends can still join with {_rendezvous.DisplayCode}.");
            ApplyRendezvousToSupervisor();
            StartHeartbeat();
            Method = MethodFromRendezvous();
            return;
        }

        // This message appears only when a saved identity existed and the service refused it. On a
        // first hosting there is nothing to say.
        if (!string.IsNullOrWhiteSpace(_state.RendezvousServerId)
            && !string.IsNullOrWhiteSpace(_state.RendezvousSecret))
            Say("The previous join code has expired, so a new one is being issued.");

        var nat = _rendezvous.ClassifyNat();
        if (_rendezvous.Register(ServerDisplayName(), _supervisor.GatewayPort,
                _supervisor.GamePort, nat.Punchable, out string? registerError))
        {
            RememberRegistration();
            Say($"Friends join with {_rendezvous.DisplayCode}.");
            ApplyRendezvousToSupervisor();
            StartHeartbeat();
            Method = MethodFromRendezvous();
            return;
        }

        // Registration failure does not fail Prepare. The server still starts, reachable only
        // through the LAN or public address.
        Say("Could not reach the join-code service: " + registerError);
        Say("Friends can still join using the address below.");
    }

    /// <summary>Keep the server's own identity so a restart keeps its join code.</summary>
    private void RememberRegistration()
    {
        _state.RendezvousServerId = _rendezvous.ServerId;
        _state.RendezvousSecret   = _rendezvous.Secret;
        _state.JoinCode           = _rendezvous.DisplayCode;
        _state.Save();
    }

    /// <summary>
    /// Any method string it does not recognise keeps the current Method instead of resetting it.
    /// </summary>
    private HostingSetup.HostingMethod MethodFromRendezvous() => _rendezvous.Method switch
    {
        "Direct"      => HostingSetup.HostingMethod.PortForwarded,
        "HolePunch"   => HostingSetup.HostingMethod.HolePunch,
        "Unreachable" => HostingSetup.HostingMethod.Blocked,
        _             => Method
    };

    // ------------------------------------------------------------ config

    private bool ConfigureDatabase(out string error)
    {
        error = string.Empty;

        // The bundled database is used only when it ships with this copy AND the env file still
        // points at it. A connection string for some other database is left alone.
        if (_postgres.IsBundled && UsesBundledDatabase())
        {
            Say("Starting the bundled database...");
            if (!_postgres.Start(out string startError))
            {
                error = "The bundled database would not start:" + Environment.NewLine + startError;
                return false;
            }

            // The connection string is rewritten on every start, so a bundled port or password
            // that has changed since the last run takes effect.
            _env.Set("DB_CONNECTION_STRING", _postgres.BuildConnectionString());
            return true;
        }

        // Either a full connection string or separate DB_USER parts count as configured.
        // ResolveConnectionString builds the rest from defaults.
        if (_env.Get("DB_CONNECTION_STRING") != null || _env.Get("DB_USER") != null)
            return true;

        // A copy with no database of its own and none configured.
        error = "No database is bundled with this copy, and none is configured.\r\n\r\n" +
                "Add DB_HOST / DB_NAME / DB_USER / DB_PASS to:\r\n  " + _paths.ServerEnvFile;
        return false;
    }

    /// <summary>
    /// Don't let a leftover developer setting in a copied env file override the
    /// bundled database.
    /// </summary>
    private bool UsesBundledDatabase()
    {
        string? conn = _env.Get("DB_CONNECTION_STRING");
        // With no connection string, the bundled database counts only if DB_USER is also absent. A
        // DB_USER line means someone set up their own database by hand.
        if (string.IsNullOrWhiteSpace(conn)) return _env.Get("DB_USER") == null;

        // Both the bundled port and the zerog_local database must appear in the string. Matching
        // is case-insensitive and by substring.
        return conn.Contains($"Port={_postgres.Port}", StringComparison.OrdinalIgnoreCase)
               && conn.Contains("Database=zerog_local", StringComparison.OrdinalIgnoreCase);
    }

    private bool ConfigureIdentity(out string error)
    {
        error = string.Empty;
        // A key file that ships with the package always overrides whatever JWT settings the env
        // file holds.
        if (File.Exists(_paths.PublicKeyFile))
        {
            _env.Set("JWT_PUBLIC_KEY_FILE", _paths.PublicKeyFile);
            return true;
        }

        // With no key file, an existing JWT_PUBLIC_KEY_FILE or JWT_SECRET in the env file is
        // accepted as is.
        if (_env.Get("JWT_PUBLIC_KEY_FILE") != null || _env.Get("JWT_SECRET") != null)
            return true;

        error = "This copy has no login verification key (jwt-public.pem is missing), so the\r\n" +
                "server cannot check who is connecting.\r\n\r\nRe-download the package — the key " +
                "belongs in it.";
        return false;
    }

    private string ResolveConnectionString()
    {
        string? conn = _env.Get("DB_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(conn)) return conn;

        // Missing parts default to localhost:5432 and zerog_local. User and password default to
        // empty strings, not to null.
        return $"Host={_env.Get("DB_HOST") ?? "localhost"};Port={_env.Get("DB_PORT") ?? "5432"};" +
               $"Database={_env.Get("DB_NAME") ?? "zerog_local"};Username={_env.Get("DB_USER") ?? ""};" +
               $"Password={_env.Get("DB_PASS") ?? ""}";
    }

    private void ApplyState()
    {
        // TCP is checked for the gateway and UDP for the game socket, because that is what each
        // port carries.
        int gateway = NetworkInfo.FindFreePort(_state.GatewayPort, NetworkInfo.IsPortFree);
        int game    = NetworkInfo.FindFreePort(_state.GamePort, NetworkInfo.IsUdpPortFree);

        // If the preferred port is taken, step aside to a free one rather than refuse.
        // Say so, because otherwise "why is my address different?" has no answer.
        if (gateway != _state.GatewayPort)
            Say($"Port {_state.GatewayPort} is in use, so this server will use {gateway}.");

        // The chosen ports are saved as the new preferences, so the next start tries them first.
        _state.GatewayPort = gateway;
        _state.GamePort    = game;
        _state.Save();

        _supervisor.GatewayPort       = gateway;
        _supervisor.GamePort          = game;
        _supervisor.SectorId          = _state.SectorId;
        _supervisor.Seed              = _state.Seed;
        _supervisor.AllowRemotePlayers = _state.AllowRemotePlayers;
    }

    public string HostToken
    {
        get => _supervisor.HostToken;
        set => _supervisor.HostToken = value;
    }

    public bool Start(out string error)
    {
        error = string.Empty;
        // Start returns true when everything is already running, so calling it twice does nothing.
        if (_supervisor.AllRunning) return true;

        if (!_postgres.Start(out string pgError))
        {
            error = pgError;
            return false;
        }

        Say("Starting the game server...");
        if (!_supervisor.StartServer(out string serverError))
        {
            error = serverError;
            CrashReporter.Report("server-start", serverError);
            return false;
        }

        Say("Starting the gateway...");
        if (!_supervisor.StartGateway(out string gatewayError))
        {
            error = gatewayError;
            CrashReporter.Report("gateway-start", gatewayError);
            // When the gateway fails, the server that already started is stopped too, so nothing
            // is left half running.
            _supervisor.StopAll();
            return false;
        }

        Say("Running. " + LocalUrl);
        // This is set only after both processes are up, so a failed Start never arms the watchdog.
        _expectRunning = true;
        StartRestartWatchdog();
        return true;
    }

    public void Stop()
    {
        // This is cleared before anything is stopped, so the watchdog does not take this stop for
        // a crash and start the server again.
        _expectRunning = false;

        // A double-click would otherwise reach StopAll() with nothing to stop.
        if (!_supervisor.ServerRunning && !_supervisor.GatewayRunning) return;

        Say("Stopping...");
        _supervisor.StopAll();
        Say("Stopped.");
    }

    public HostingSetup.Report EnableHosting()
    {
        // Takes effect on the next start; RestartForHosting handles a server that is already
        // running.
        _supervisor.AllowRemotePlayers = true;
        _state.AllowRemotePlayers      = true;

        var report = _hosting.Detect(_supervisor.GatewayPort, _supervisor.GamePort,
            ServerDisplayName(), _supervisor.AllRunning);
        Method     = report.Method;
        LanUrl     = report.LanUrl;
        PublicUrl  = string.IsNullOrEmpty(report.PublicUrl) ? null : report.PublicUrl;

        _state.HostingConfigured = true;
        // Saves the identity that Detect obtained. This assumes Detect registered through the
        // shared _rendezvous, which is set as _hosting.Rendezvous in the constructor.
        RememberRegistration();
        ApplyRendezvousToSupervisor();
        StartHeartbeat();
        // A server that was published before hosting was turned off goes back on the list once it
        // is reachable again.
        if (_state.Published && _rendezvous.IsRegistered
            && !PushListing(true, out string? listedAgain))
            Say("Could not restore the public listing: " + listedAgain);

        return report;
    }

    public void DisableHosting()
    {
        _supervisor.AllowRemotePlayers = false;
        _state.AllowRemotePlayers      = false;
        _state.HostingConfigured       = false;

        // Closing the gates also forgets the identity. Keeping it would leave behind
        // a join code that can no longer connect anyone.
        _state.ClearRegistration();
        _state.Save();

        if (_hosting.Close(_supervisor.GatewayPort, out string message)) Say(message);

        _heartbeat?.Dispose();
        _heartbeat = null;

        // Tell the directory this server is gone so its code stops being issued.
        _rendezvous.Unregister();

        Method    = HostingSetup.HostingMethod.LanOnly;
        // Cleared so the next start does not hand the gateway credentials the directory has
        // already dropped.
        _supervisor.RendezvousServerId = null;
        _supervisor.RendezvousSecret   = null;
    }

    /// <summary>
    /// Re-check reachability without disturbing a running server.
    /// </summary>
    public HostingSetup.Report Diagnose()
    {
        var report = _hosting.Diagnose(_supervisor.GatewayPort,
            _supervisor.AllRunning, _supervisor.AllowRemotePlayers);

        if (_rendezvous.IsRegistered) report.JoinCode = _rendezvous.DisplayCode!;
        Method    = report.Method;
        LanUrl    = report.LanUrl;
        PublicUrl = string.IsNullOrEmpty(report.PublicUrl) ? null : report.PublicUrl;
        return report;
    }

    // ------------------------------------------------------- listing

    public bool   IsPublished      => _state.Published;
    public string TagsText         => _state.Tags ?? string.Empty;
    public IReadOnlyList<string> Tags => ParseTags(TagsText);

    /// <summary>Whether the game socket has announced itself - the thing that makes a published server joinable.</summary>
    public bool GameSocketBound => _rendezvous.GameSocketBound;

    /// <summary>
    /// Split however people separate them: wrote it out, put commas between, or
    /// grouped them with a # because it reads better. Capped at six.
    /// </summary>
    public static IReadOnlyList<string> ParseTags(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();

        // Example: "#pvp, Mining  trade;PvP!" gives [pvp, Mining, trade]. The punctuation is
        // stripped, and "PvP" is removed as a duplicate that differs only in case. The first
        // spelling seen is the one kept.
        return text.Split(new[] { ' ', ',', ';', '\t', '#' }, StringSplitOptions.RemoveEmptyEntries)
                   .Select(part => new string(part.Where(char.IsLetterOrDigit).ToArray()))
                   .Where(part => part.Length > 0)
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .Take(6)
                   .ToList();
    }

    /// <summary>
    /// Name and tags are saved whether or not anyone will ever see them, so that
    /// opening a gate later starts from the same public identity.
    /// </summary>
    public bool SaveIdentity(string? name, string? tagsText, out string error)
    {
        error = string.Empty;

        string trimmed = (name ?? string.Empty).Trim();
        // Blank or whitespace is stored as null, so ServerName falls back to the legacy env name
        // and then to DefaultServerName.
        _state.ServerName = trimmed.Length == 0 ? null : trimmed;
        _state.Tags       = (tagsText ?? string.Empty).Trim();
        _state.Save();
        Say(_state.ServerName == null
            ? "Name cleared - this server is shown as \"" + DefaultServerName + "\"."
            : "Server name saved: " + _state.ServerName);

        // An unlisted server keeps its name so a later Publish uses it, but there
        // is nothing to update on the directory.
        if (!_state.Published || !_rendezvous.IsRegistered) return true;
        return PushListing(true, out error);
    }

    /// <summary>Show this server in the public list. Refused without a reachable identity.</summary>
    public bool Publish(out string error)
    {
        error = string.Empty;
        if (!_rendezvous.IsRegistered)
        {
            error = "Open the gates first. A server has to be reachable before it can be listed.";
            return false;
        }

        if (!PushListing(true, out error)) return false;

        _state.Published = true;
        _state.Save();
        Say(_rendezvous.Joinable
            ? $"Published as \"{ServerName}\". It is in the server list now."
            : $"Published as \"{ServerName}\", but nobody can join yet - the game socket has not announced itself.");
        return true;
    }

    /// <summary>Take this server off the list. Everyone who has its code can still join.</summary>
    public bool Unpublish(out string error)
    {
        error = string.Empty;
        // The published flag is cleared and saved even when the directory cannot be reached, so
        // the listing is not restored on the next hosting.
        _state.Published = false;
        _state.Save();

        // With no registration there is no listing on the directory to remove.
        if (!_rendezvous.IsRegistered) return true;

        if (!PushListing(false, out error)) return false;
        Say("Removed from the server list. Your join code still works.");
        return true;
    }

    private bool PushListing(bool published, out string error)
        => _rendezvous.SetListing(published, ServerName, Tags, out error);

    /// <summary>
    /// Restart a running server so it picks up the hosting settings. A stopped server
    /// applies them on its next start.
    /// </summary>
    public bool RestartForHosting(out string error)
    {
        error = string.Empty;
        if (!_supervisor.AllRunning) return true;   // nothing to do; the next start applies it

        Say("Restarting the server so it accepts friends...");
        // Stop clears _expectRunning and Start sets it again, so the watchdog never sees this
        // deliberate gap.
        Stop();
        if (!Start(out error)) return false;

        Say("Restarted. Friends can connect now.");
        return true;
    }

    private void ApplyRendezvousToSupervisor()
    {
        _supervisor.RendezvousServerId = _rendezvous.ServerId;
        _supervisor.RendezvousSecret   = _rendezvous.Secret;

        if (Uri.TryCreate(_rendezvous.BaseUrl, UriKind.Absolute, out Uri? uri))
            _supervisor.RendezvousHost = uri.Host;
        // Falls back to 25010 when the service has reported no UDP ports.
        _supervisor.RendezvousUdpPort = _rendezvous.UdpPorts.FirstOrDefault(25010);
    }

    private void StartHeartbeat()
    {
        _heartbeat?.Dispose();
        // First tick after 30 s, then every 30 s. The callback runs on a thread-pool thread, so
        // Say may be raised off the UI thread.
        _heartbeat = new System.Threading.Timer(__ =>
        {
            try
            {
                if (!_rendezvous.IsRegistered) return;

                // If the directory has forgotten this id, register again.
                if (!_rendezvous.Heartbeat(false, out string? hbError))
                {
                    // NAT is classified again before re-registering, because the network may have
                    // changed since the last registration.
                    var recheck = _rendezvous.ClassifyNat();
                    _rendezvous.Register(ServerDisplayName(), _supervisor.GatewayPort,
                        _supervisor.GamePort, recheck.Punchable, out _);
                    // Saved even when Register failed. The outcome of Register is never checked
                    // here, so whatever _rendezvous now holds is persisted.
                    RememberRegistration();
                    ApplyRendezvousToSupervisor();
                }
            }
            catch { /* never let a background ping take the launcher down */ }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private string ServerDisplayName() => ServerName;

    private System.Threading.Timer? _heartbeat;
    private System.Threading.Timer? _restartWatchdog;
    private volatile bool _expectRunning;
    private volatile bool _autoRestarting;
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A timed restart can leave the server stopped even though "Stop" was never pressed.
    /// Watch for an unexpected stop while the launcher believes the server is supposed
    /// to be running, then run the same prepare/start path again.
    /// </summary>
    private void StartRestartWatchdog()
    {
        // ??= creates the timer once. Later Starts reuse it, and it keeps ticking after Stop, with
        // _expectRunning doing the gating. Ticks are every 10 s.
        _restartWatchdog ??= new System.Threading.Timer(_ => CheckRestartWatchdog(), null, WatchdogInterval, WatchdogInterval);
    }

    private void CheckRestartWatchdog()
    {
        // _autoRestarting stops overlapping ticks from starting a second restart while Prepare,
        // which may download an update, is still running.
        if (!_expectRunning || _autoRestarting || _supervisor.AllRunning) return;
        _autoRestarting = true;
        try
        {
            Say("The server stopped on its own - likely a scheduled restart. Checking for updates and starting again...");
            // Stops whatever half is still alive, so Start does not return early and does not
            // collide with a process that is still running.
            _supervisor.StopAll();
            if (!Prepare(out string prepareError))
            {
                Say("Automatic restart could not prepare the server: " + prepareError);
                // A failed prepare disarms the watchdog so it does not retry every 10 s. A failed
                // Start leaves it armed and retries on a later tick.
                _expectRunning = false;
                return;
            }
            if (!Start(out string startError))
                Say("Automatic restart could not start the server: " + startError);
        }
        catch (Exception ex)
        {
            Say("Automatic restart failed: " + ex.Message);
        }
        finally
        {
            _autoRestarting = false;
        }
    }

    /// <summary>
    /// Stop everything and let go, so a closing window leaves nothing behind - the
    /// bundled database included.
    ///
    /// Splitting this from Stop() keeps Stop() cheap to call from a button.
    /// </summary>
    public void ShutDown()
    {
        // Cleared first so that no watchdog tick starts the server again while it is being torn
        // down.
        _expectRunning = false;
        // Each step is wrapped on its own so one failure does not leave the later processes, such
        // as the bundled database, running.
        try { _restartWatchdog?.Dispose(); _restartWatchdog = null; } catch { }
        try { _heartbeat?.Dispose(); _heartbeat = null; } catch { }
        try { _rendezvous.Unregister(); } catch { }
        try { _supervisor.StopAll(); } catch { }
        try { _postgres.Stop(); } catch { }
    }
}

/// <summary>
/// A dotenv file that remembers the comments and blank lines the server config
/// ships with, instead of rewriting it from scratch every time a value changes.
/// </summary>
public sealed class ServerEnvFile
{
    private readonly string _path;
    private readonly List<string> _lines = new();

    public ServerEnvFile(string path)
    {
        _path = path;
        // Every line is kept in order, comments and blanks included, so that Save writes them back
        // untouched.
        if (File.Exists(_path)) _lines.AddRange(File.ReadAllLines(_path));
    }

    public string? Get(string key)
    {
        foreach (string line in _lines)
        {
            if (TrySplit(line, out string k, out string v) &&
                string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        return null;
    }

    public void Set(string key, string value)
    {
        for (int i = 0; i < _lines.Count; i++)
        {
            if (TrySplit(_lines[i], out string k, out _) &&
                string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
            {
                // The line is replaced in place, keeping its position. The key's casing becomes
                // the caller's, and any inline text after the value is lost.
                _lines[i] = key + "=" + value;
                return;
            }
        }
        // New keys go at the end, after the header comments.
        _lines.Add(key + "=" + value);
    }

    public void Save()
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // UTF-8 without a BOM, so a dotenv reader does not take the BOM as part of the first key.
        File.WriteAllLines(_path, _lines, new UTF8Encoding(false));
    }

    public void EnsureHeader()
    {
        // The header is added only to an empty file. One that already has content is never
        // prefixed.
        if (_lines.Count > 0) return;
        _lines.Add("# 0G Nova Adventure - server settings");
        _lines.Add("# Written by the launcher. Safe to edit by hand; comments are preserved.");
        _lines.Add("#");
        _lines.Add("# This file holds credentials for THIS machine's database only. It is not part");
        _lines.Add("# of the download and should not be shared.");
        _lines.Add("");
    }

    private static bool TrySplit(string line, out string key, out string value)
    {
        key = string.Empty; value = string.Empty;
        string trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith('#')) return false;

        int eq = trimmed.IndexOf('=');
        // eq <= 0 rejects both a line with no '=' and a line that starts with '=' (which has no
        // key).
        if (eq <= 0) return false;

        key   = trimmed[..eq].Trim();
        // Everything after the first '=' is the value, so values may themselves contain '='.
        // Surrounding quotes are not removed.
        value = trimmed[(eq + 1)..].Trim();
        return key.Length > 0;
    }
}
