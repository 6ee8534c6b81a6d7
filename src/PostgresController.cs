using System.Diagnostics;
using System.Security.Cryptography;
using Npgsql;

namespace VelteDor.Launcher;

/// <summary>
/// Starts and stops the PostgreSQL database the launcher owns.
///
/// The database is private: it listens on 127.0.0.1 only.
/// </summary>
public sealed class PostgresController
{
    /// <summary>Away from 5432 so it never collides with something the host already runs.</summary>
    public int Port { get; set; } = 5433;

    public const string DatabaseUser = "zerog";
    public const string DatabaseName = "zerog_local";

    private readonly LauncherPaths _paths;
    private string? _password;

    public PostgresController(LauncherPaths paths)
    {
        _paths = paths;
    }

    /// <summary>Is a PostgreSQL instance bundled with the launcher? (Dev installs may use their own.)</summary>
    public bool IsBundled => _paths.HasBundledPostgres;

    /// <summary>Has the database cluster been created yet?</summary>
    public bool IsInitialised => Directory.Exists(_paths.PgDataDir)
                              && File.Exists(Path.Combine(_paths.PgDataDir, "PG_VERSION"));

    /// <summary>
    /// The password the bundled database was created with. Generated once and
    /// kept in the data folder.
    /// </summary>
    public string Password
    {
        get
        {
            if (_password != null)
                return _password;

            string file = Path.Combine(_paths.DataDir, "db-password");
            if (File.Exists(file))
            {
                var existing = File.ReadAllText(file).Trim();
                // An empty or blank file is treated as missing, and a new password replaces it.
                if (existing.Length > 0)
                    return _password = existing;
            }

            // 16 random bytes give 32 lowercase hex characters, so the password needs no quoting
            // in the connection string or the pwfile.
            _password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            try
            {
                Directory.CreateDirectory(_paths.DataDir);
                // If saving fails, the password lives only in this instance. A later run would
                // generate a different one that no longer matches an already initialised cluster.
                File.WriteAllText(file, _password);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Database] Could not save the database password: {ex.Message}");
            }
            return _password;
        }
    }

    /// <summary>Connection string for the game database on this machine.</summary>
    public string BuildConnectionString(string? password = null)
        => $"Host=127.0.0.1;Port={Port};Database={DatabaseName};Username={DatabaseUser};Password={password ?? Password}";

    public string BuildMaintenanceConnectionString()
        => $"Host=127.0.0.1;Port={Port};Database=postgres;Username={DatabaseUser};Password={Password}";

    /// <summary>
    /// Create the cluster on first run with initdb, then pin its configuration.
    /// </summary>
    public bool EnsureInitialised(out string error)
    {
        error = string.Empty;
        // Any existing PG_VERSION counts as initialised, so a cluster created elsewhere is never
        // re-created or reconfigured.
        if (!IsBundled || IsInitialised)
            return true;

        Console.WriteLine("Preparing the database for the first time. This takes a minute and happens once.");
        Directory.CreateDirectory(_paths.DataDir);

        // The password goes in through a file rather than the command line, so
        // it never appears in a process listing.
        string pwFile = Path.Combine(_paths.DataDir, "pgpass.init");
        // Written in plain text and deleted in the finally block whether initdb succeeds, fails or
        // throws.
        File.WriteAllText(pwFile, Password);

        try
        {
            var result = Run(_paths.InitDbExe,
                $"-D \"{_paths.PgDataDir}\" -U {DatabaseUser} --pwfile=\"{pwFile}\" " +
                $"-E UTF8 --locale=C --auth-local=scram-sha-256 --auth-host=scram-sha-256",
                TimeSpan.FromMinutes(5));
            if (result.ExitCode != 0)
            {
                error = $"initdb failed (exit {result.ExitCode}). {result.Output}";
                return false;
            }
        }
        catch (Exception ex)
        {
            error = $"initdb could not be run: {ex.Message}";
            return false;
        }
        finally
        {
            TryDelete(pwFile);
        }

        // Runs only after a successful initdb, because postgresql.conf does not exist before it.
        // If the write fails it is only logged, and startup goes on with the defaults.
        HardenConfiguration();
        return true;
    }

    /// <summary>
    /// Append the settings the bundled database depends on: listen on this
    /// machine only, on the launcher's port.
    /// </summary>
    private void HardenConfiguration()
    {
        string conf = Path.Combine(_paths.PgDataDir, "postgresql.conf");
        try
        {
            var lines = new List<string>(File.ReadAllLines(conf))
            {
                "",
                "# --- 0G Nova Adventure launcher ---",
                "# This database serves the game server on this machine only.",
                "listen_addresses = '127.0.0.1'",
                $"port = {Port}",
                "max_connections = 50",
            };
            File.WriteAllLines(conf, lines);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Database] Could not write postgresql.conf: {ex.Message}");
        }
    }

    /// <summary>Start the database if it is not already running.</summary>
    public bool Start(out string error)
    {
        error = string.Empty;
        if (!IsBundled)
            return true;
        if (!EnsureInitialised(out error))
            return false;
        // A cluster that is already running, for example left over from a crash, is reused rather
        // than started again.
        if (IsRunning())
            return EnsureDatabaseExists(out error);

        Directory.CreateDirectory(_paths.LogDir);
        string log = Path.Combine(_paths.LogDir, "postgres.log");
        // pg_ctl appends to the log, so only what this start adds to it can explain its failure.
        long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

        try
        {
            var result = Run(_paths.PgCtlExe,
                $"-D \"{_paths.PgDataDir}\" -l \"{log}\" -o \"-p {Port}\" -w start",
                TimeSpan.FromMinutes(2));
            if (result.ExitCode != 0)
            {
                error = $"Could not start the database (exit {result.ExitCode}). {DescribeStartFailure(log, logStart)}";
                return false;
            }
        }
        catch (Exception ex)
        {
            error = $"The database could not be started: {ex.Message}";
            return false;
        }

        return EnsureDatabaseExists(out error);
    }

    /// <summary>Create the game database the first time the cluster is used.</summary>
    public bool EnsureDatabaseExists(out string error)
    {
        error = string.Empty;
        try
        {
            using var conn = new NpgsqlConnection(BuildMaintenanceConnectionString());
            conn.Open();

            using (var check = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", conn))
            {
                check.Parameters.AddWithValue("name", DatabaseName);
                if (check.ExecuteScalar() != null)
                    return true;
            }

            // CREATE DATABASE cannot take a parameter, so the name is quoted in by hand;
            // DatabaseName is a constant.
            using var create = new NpgsqlCommand($"CREATE DATABASE \"{DatabaseName}\"", conn);
            create.ExecuteNonQuery();
            Console.WriteLine($"Created the world database ({DatabaseName}).");
            return true;
        }
        catch (Exception ex)
        {
            error = $"Could not create the world database: {ex.GetBaseException().Message}";
            return false;
        }
    }

    /// <summary>Stop the database. Fast shutdown.</summary>
    public void Stop()
    {
        if (!IsBundled || !IsInitialised)
            return;
        try
        {
            // Fast mode rolls back open transactions and disconnects clients instead of waiting
            // for them.
            Run(_paths.PgCtlExe, $"-D \"{_paths.PgDataDir}\" -m fast -w stop", TimeSpan.FromMinutes(1));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Database] Stop failed: {ex.Message}");
        }
    }

    /// <summary>Is the cluster running?</summary>
    public bool IsRunning()
    {
        if (!IsBundled || !IsInitialised)
            return false;
        try
        {
            // pg_ctl status exits with 0 only when a server is running on that data directory.
            return Run(_paths.PgCtlExe, $"-D \"{_paths.PgDataDir}\" status", TimeSpan.FromSeconds(20)).ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private string DescribeStartFailure(string logPath, long from)
    {
        string log = string.Empty;
        try
        {
            if (File.Exists(logPath))
            {
                using var stream = File.OpenRead(logPath);
                stream.Seek(from, SeekOrigin.Begin);
                log = new StreamReader(stream).ReadToEnd();
            }
        }
        catch { }

        // The usual ways this fails on a player's machine, said plainly.
        if (log.Contains("Address already in use", StringComparison.OrdinalIgnoreCase))
            return $"Something else is using port {Port} on this PC. Close it, or delete data\\pgdata and start again.";
        if (log.Contains("lock file", StringComparison.OrdinalIgnoreCase) &&
            log.Contains("postmaster.pid", StringComparison.OrdinalIgnoreCase))
        {
            string lockFile = Path.Combine(_paths.PgDataDir, "postmaster.pid");
            return $"The database did not shut down cleanly last time. Delete {lockFile} and try again.";
        }

        // Only the last 500 characters of the log are shown, where the latest error is.
        string tail = log.Length > 500 ? log[^500..] : log;
        return string.IsNullOrWhiteSpace(tail) ? $"See {logPath}" : tail.Trim();
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static (int ExitCode, string Output) Run(string exe, string arguments, TimeSpan timeout)
    {
        var info = new ProcessStartInfo(exe, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
        };

        using var process = Process.Start(info);
        if (process == null)
            return (-1, "process did not start");

        // Both streams are read at once, so a child that fills one pipe cannot deadlock while we
        // wait for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();

        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return (-1, "timed out");
        }

        // After exit, the readers get up to 2 more seconds. A stream that is still unfinished is
        // left out instead of blocking.
        Task.WhenAll(stdout, stderr).Wait(TimeSpan.FromSeconds(2));
        string output = ((stderr.IsCompletedSuccessfully ? stderr.Result : "") + "\n" +
                         (stdout.IsCompletedSuccessfully ? stdout.Result : "")).Trim();
        // Output is capped at its last 400 characters so error messages stay short. -1 means it
        // did not start or timed out.
        return (process.ExitCode, output.Length > 400 ? output[^400..] : output);
    }
}
