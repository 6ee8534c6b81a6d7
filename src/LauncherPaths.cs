using System;
using System.IO;

namespace VelteDor.Launcher;

/// <summary>
/// Knows where everything lives. Both the server and the gateway resolve paths relative to
/// their own working directory, so the launcher needs to start each of them somewhere it
/// has deliberately chosen rather than wherever it happens to have been run from.
/// </summary>
public sealed class LauncherPaths
{
    public LauncherPaths(string? root = null)
    {
        // With no root given, everything resolves beside the launcher's executable, not the
        // current working directory.
        Root = root ?? AppContext.BaseDirectory;
    }

    public string Root { get; }

    public string ServerDir => Path.Combine(Root, "server");

    public string GatewayDir => Path.Combine(Root, "gateway");

    public string PostgresDir => Path.Combine(Root, "postgres");

    public string DataDir => Path.Combine(Root, "data");

    /// <summary>
    /// The database cluster lives under DataDir, so clearing DataDir also removes the database.
    /// </summary>
    public string PgDataDir => Path.Combine(DataDir, "pgdata");

    public string LogDir => Path.Combine(Root, "logs");

    public string ServerExe => Path.Combine(ServerDir, ExeName("VelteDor.Server"));

    public string GatewayExe => Path.Combine(GatewayDir, ExeName("VelteDor.Gateway"));

    public string ServerEnvFile => Path.Combine(ServerDir, "server.env");

    /// <summary>
    /// Where the launcher's own settings live: next to the executable, not under
    /// <see cref="DataDir"/>, which holds the game database.
    /// </summary>
    public string LauncherStateFile => Path.Combine(Root, "config.json");

    /// <summary>The old location, read once so an existing installation keeps its settings.</summary>
    public string LegacyStateFile => Path.Combine(DataDir, "launcher.json");

    public string SeedFile => Path.Combine(Root, "seed.sql");

    public string VersionFile => Path.Combine(Root, "version.txt");

    /// <summary>The ordered database migrations this build carries.</summary>
    public string SqlDir => Path.Combine(Root, "sql");

    /// <summary>The ledger of migrations already applied to this database.</summary>
    public string AppliedSqlLog => Path.Combine(SqlDir, "applied.log");

    /// <summary>
    /// Every line the launcher itself writes, time-stamped and kept for the whole session.
    /// </summary>
    public string LauncherLogFile => Path.Combine(LogDir, "launcher.log");

    /// <summary>Records the data directory's schema version.</summary>
    public string SchemaVersionFile => Path.Combine(DataDir, "schema-version.json");

    /// <summary>Where an applied update's revision is remembered between runs.</summary>
    public string UpdateStateFile => Path.Combine(DataDir, "update-state.json");

    /// <summary>
    /// The key that signed bundles are checked against.
    /// </summary>
    public string UpdatePublicKeyFile => Path.Combine(Root, "update-public.pem");

    /// <summary>The shared database schema.</summary>
    public string SchemaFile => Path.Combine(Root, "schema.sql");

    /// <summary>
    /// The public key tokens are checked against.
    /// </summary>
    public string PublicKeyFile => Path.Combine(Root, "jwt-public.pem");

    public string InitDbExe => Path.Combine(PostgresDir, "bin", ExeName("initdb"));

    public string PgCtlExe => Path.Combine(PostgresDir, "bin", ExeName("pg_ctl"));

    public string PsqlExe => Path.Combine(PostgresDir, "bin", ExeName("psql"));

    /// <summary>
    /// Only initdb and pg_ctl are checked; psql is not required for this to be true.
    /// </summary>
    public bool HasBundledPostgres => File.Exists(InitDbExe) && File.Exists(PgCtlExe);

    public bool HasServerBinary => File.Exists(ServerExe);

    public bool HasGatewayBinary => File.Exists(GatewayExe);

    /// <summary>
    /// Only the folders the launcher writes to are created; the server, gateway and database
    /// binaries must already be shipped.
    /// </summary>
    public void EnsureWritableDirectories()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LogDir);
    }

    /// <summary>
    /// Off Windows the executables carry no suffix, so the same names work on either platform.
    /// </summary>
    private static string ExeName(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;
}
