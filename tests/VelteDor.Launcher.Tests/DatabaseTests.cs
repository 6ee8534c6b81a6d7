/*
 * Tests DatabaseSetup, SqlScriptRunner and PostgresController, each test with a fresh database
 * from the shared fixture or a fresh folder, so no test depends on another. Built applies the
 * schema, creates an empty SQL folder and gives a runner whose log output is thrown away. The
 * tests cover marking scripts already in the schema, running pending scripts once and in name
 * order, stopping at a failing script, connection error messages, and starting and stopping the
 * bundled server.
 */
using Npgsql;

namespace VelteDor.Launcher.Tests;

[Collection("database")]
public sealed class DatabaseTests(DatabaseFixture database)
{
    private static readonly string Schema = Path.Combine(AppContext.BaseDirectory, "schema.sql");

    private static (DatabaseSetup Setup, LauncherPaths Paths, SqlScriptRunner Runner) Built(string connectionString)
    {
        var setup = new DatabaseSetup(connectionString);
        // On a fresh database this call also creates it, which DatabaseWasCreated then reports.
        Assert.True(setup.ApplySchema(Schema, out var error), error);
        var paths = new LauncherPaths(Support.NewFolder());
        Directory.CreateDirectory(paths.SqlDir);
        return (setup, paths, new SqlScriptRunner(paths, setup, _ => { }));
    }

    [Fact]
    public void AnEmptyDatabaseGetsTheSchemaScriptsInItMarkedAndPendingOnesOnce()
    {
        var connection = database.NewDatabase();
        var (setup, paths, runner) = Built(connection);
        Assert.True(setup.DatabaseWasCreated);

        // 0001 is part of the schema already: running it again would fail on the existing column.
        File.WriteAllText(Path.Combine(paths.SqlDir, "0001_rarity.sql"), "ALTER TABLE \"ItemDefinitions\" ADD COLUMN \"Rarity\" integer;");
        var notices = Path.Combine(paths.SqlDir, "0002_notices.sql");
        File.WriteAllText(notices, "CREATE TABLE \"ServerNotices\" (\"ServerNoticeId\" serial PRIMARY KEY);");
        // 0001 was published before the schema's version, so it counts as part of the schema and
        // is marked applied. 0002 came later, so it stays pending.
        runner.SeedFromSchema(Schema,
        [
            new UpdateFile { Name = "0001_rarity.sql", PublishedIn = "2026.11.20" },
            new UpdateFile { Name = "0002_notices.sql", PublishedIn = "2026.12.10" },
        ]);
        // SeedFromSchema records the schema's own version in the schema version file.
        Assert.Contains("\"schemaVersion\": \"2026.12.01\"", File.ReadAllText(paths.SchemaVersionFile));

        Assert.True(runner.ApplyPending(out var error), error);
        // Only 0002 runs, and AppliedCount counts this run alone.
        Assert.Equal(1, runner.AppliedCount);
        Assert.Equal(true, Support.Scalar(connection, "SELECT to_regclass('\"ServerNotices\"') IS NOT NULL"));

        // Delivered again, it is recognised as applied and not run a second time.
        File.WriteAllText(notices, "CREATE TABLE \"ServerNotices\" (\"ServerNoticeId\" serial PRIMARY KEY);");
        Assert.True(runner.ApplyPending(out error), error);
        Assert.Equal(0, runner.AppliedCount);
        // A script that was already applied is deleted from the folder instead of being run.
        Assert.False(File.Exists(notices));

        // Reference data appears only once the seed script has been applied.
        Assert.False(setup.HasReferenceData());
        Assert.True(setup.ApplySeed(Path.Combine(AppContext.BaseDirectory, "seed.sql"), out error), error);
        Assert.True(setup.HasReferenceData());

        // Applying the schema to the existing database reports that it was not newly created.
        Assert.True(setup.ApplySchema(Schema, out error), error);
        Assert.False(setup.DatabaseWasCreated);
    }

    [Fact]
    public void AFailingScriptStopsTheRunAndStaysForTheNextStart()
    {
        var connection = database.NewDatabase();
        var (_, paths, runner) = Built(connection);
        var bad = Path.Combine(paths.SqlDir, "0003_bad.sql");
        var next = Path.Combine(paths.SqlDir, "0004_next.sql");
        // 0003 fails on a missing table, so 0004 after it must not run.
        File.WriteAllText(bad, "UPDATE \"NoSuchTable\" SET x = 1;");
        File.WriteAllText(next, "CREATE TABLE \"Next\" (\"Id\" integer);");

        Assert.False(runner.ApplyPending(out var error));
        Assert.StartsWith("0003_bad.sql could not be applied", error);
        // Both scripts stay in the folder for the next start, and the failure is written to the
        // applied SQL log.
        Assert.True(File.Exists(bad));
        Assert.True(File.Exists(next));
        Assert.Equal(false, Support.Scalar(connection, "SELECT to_regclass('\"Next\"') IS NOT NULL"));
        Assert.Contains("FAILED", File.ReadAllText(paths.AppliedSqlLog));
    }

    [Fact]
    public void TestConnectionSaysWhatFailed()
    {
        var connection = new NpgsqlConnectionStringBuilder(database.NewDatabase());
        var wrongPassword = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Password = "wrong" };
        Assert.False(new DatabaseSetup(wrongPassword.ConnectionString).TestConnection(out var error));
        // A wrong password gives a plain sentence instead of the driver's text.
        Assert.Equal("The database refused the username and password.", error);

        // A missing database still proves the server and the login.
        var missing = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = "no_such_db" };
        Assert.True(new DatabaseSetup(missing.ConnectionString).TestConnection(out error), error);
    }

    [Fact]
    public void TheBundledDatabaseInitialisesStartsCreatesTheWorldDatabaseAndStops()
    {
        var root = Support.NewFolder();
        Support.BundlePostgres(root);
        // Runs from its own new folder on port 5435.
        var postgres = new PostgresController(new LauncherPaths(root)) { Port = 5435 };

        Assert.True(postgres.Start(out var error), error);
        Assert.True(postgres.IsRunning());
        Assert.Equal(1, Support.Scalar(postgres.BuildConnectionString(), "SELECT 1"));
        // The generated configuration listens on the loopback address only.
        Assert.Contains("listen_addresses = '127.0.0.1'", File.ReadAllText(Path.Combine(root, "data", "pgdata", "postgresql.conf")));

        postgres.Stop();
        Assert.False(postgres.IsRunning());

        // A failed start is explained by what it logged, not by an earlier start's error.
        File.AppendAllText(Path.Combine(root, "logs", "postgres.log"), "FATAL:  could not bind IPv4 address: Address already in use\n");
        // The FATAL line is already in the log from before this start. The bad max_connections
        // value makes the start fail, and the expected error quotes that setting.
        File.AppendAllText(Path.Combine(root, "data", "pgdata", "postgresql.conf"), "max_connections = many\n");
        Assert.False(postgres.Start(out error));
        Assert.Contains("\"max_connections\": \"many\"", error);
    }
}
