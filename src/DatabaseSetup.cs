using Microsoft.EntityFrameworkCore;
using Npgsql;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol;

namespace VelteDor.Launcher;

public sealed class DatabaseSetup
{
    private readonly string _connectionString;

    public DatabaseSetup(string connectionString)
    {
        _connectionString = connectionString;
    }

    private GameAuthDbContext CreateContext()
    {
        var options = new DbContextOptionsBuilder<GameAuthDbContext>()
            .UseNpgsql(_connectionString)
            .Options;
        return new GameAuthDbContext(options);
    }

    /// <summary>
    /// Check that the database can be reached, and let a failure say *what* failed.
    /// </summary>
    public bool TestConnection(out string error)
    {
        error = string.Empty;
        try
        {
            // Opening and closing by hand tests the login itself, not only that the connection
            // string parses.
            using var context = CreateContext();
            context.Database.OpenConnection();
            context.Database.CloseConnection();
            return true;
        }
        catch (PostgresException exception) when (exception.SqlState == "3D000")
        {
            // The login worked and the database does not exist. The console reached the
            // server, which is all it is supposed to prove - so say that, instead of
            // sending the user off to check their network.
            return ReachedServerWithoutDatabase(out error);
        }
        catch (Exception exception)
        {
            error = Explain(exception);
            return false;
        }
    }

    private bool ReachedServerWithoutDatabase(out string error)
    {
        error = string.Empty;
        try
        {
            // Retries against the built-in postgres database with the same credentials, to confirm
            // the server and the login rather than the missing database.
            var builder = new NpgsqlConnectionStringBuilder(_connectionString)
            {
                Database = "postgres",
            };
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            return true;
        }
        catch (Exception exception)
        {
            error = Explain(exception);
            return false;
        }
    }

    /// <summary>
    /// Turn the exception into something somebody can act on.
    ///
    /// Npgsql identifies Postgres failures by SQLSTATE, which is how a wrong password and a
    /// server that is switched off stop being the same "connection refused".
    /// </summary>
    private static string Explain(Exception exception)
    {
        var message = exception.GetBaseException().Message;

        if (exception is PostgresException postgres)
        {
            return postgres.SqlState switch
            {
                "28P01" => "The database refused the username and password.",
                "28000" => "The database refused the connection for this user. Check its pg_hba.conf.",
                "3D000" => "That database does not exist on the server.",
                _ => message,
            };
        }

        // Matched on message text because a refused TCP connection arrives as a socket error, not
        // a PostgresException with a SQLSTATE.
        if (message.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase)
            || message.Contains("actively refused", StringComparison.OrdinalIgnoreCase))
        {
            return "Nothing is listening at that address and port - the database is not running, or it is running somewhere else.";
        }

        return message;
    }

    /// <summary>
    /// True when the database was empty and had to be created - as opposed to an existing,
    /// populated one being *updated*.
    ///
    /// It has to be recorded here rather than inferred later, because "the database has no
    /// items in it" cannot be told apart from "seeding never ran".
    /// </summary>
    public bool DatabaseWasCreated { get; private set; }

    /// <summary>
    /// Put the schema in place before Migrate is asked to run.
    ///
    /// An empty database gets schema.sql first. On one that already has the schema,
    /// Migrate runs and brings it to this build, which is what keeps a long-running
    /// server's data.
    /// </summary>
    public bool ApplySchema(string schemaFilePath, out string error)
    {
        error = string.Empty;
        // Reset on each call, so a second run against a database that is already populated reports
        // an update.
        DatabaseWasCreated = false;
        try
        {
            if (!HasSchema())
            {
                if (!File.Exists(schemaFilePath))
                {
                    error = "No schema file at " + schemaFilePath + ", and this database is empty. "
                        + "Re-download the server package - schema.sql is part of it.";
                    return false;
                }
                // schema.sql runs only on an empty database; Migrate runs after it in both cases,
                // so the migrations history has to agree with what the schema file creates.
                if (!RunSqlFile(schemaFilePath, out error))
                {
                    return false;
                }
                DatabaseWasCreated = true;
            }

            using var context = CreateContext();
            context.Database.Migrate();
            return true;
        }
        catch (Exception exception)
        {
            error = Explain(exception);
            return false;
        }
    }

    /// <summary>
    /// Whether the tables exist at all. Deliberately *not* "is it up to date" - a stale
    /// database is exactly what Migrate should update, so the two questions cannot share an
    /// answer.
    /// </summary>
    private bool HasSchema()
    {
        try
        {
            using var connection = new NpgsqlConnection(_connectionString);
            connection.Open();
            using var command = new NpgsqlCommand(
                "SELECT to_regclass('public.\"Accounts\"') IS NOT NULL", connection);
            var result = command.ExecuteScalar();
            // to_regclass returns null rather than failing when the table is missing, so this is a
            // plain existence test.
            return result is bool present && present;
        }
        catch
        {
            // An unreadable database answers "no schema"; running the schema file then
            // reports the real failure.
            return false;
        }
    }

    /// <summary>
    /// Apply a .sql file in place - for updating an *existing* database.
    /// </summary>
    public bool RunSqlFileForUpdate(string path, out string error)
    {
        return RunSqlFile(path, out error);
    }

    private bool RunSqlFile(string path, out string error)
    {
        error = string.Empty;
        try
        {
            var sql = File.ReadAllText(path);
            using var connection = new NpgsqlConnection(_connectionString);
            connection.Open();
            // Schema and seed files can take longer than the default timeout.
            using var command = new NpgsqlCommand(sql, connection) { CommandTimeout = 300 };
            command.ExecuteNonQuery();
            return true;
        }
        catch (Exception exception)
        {
            // Say which file, because "seed failed" does not point anywhere useful on its own.
            error = Path.GetFileName(path) + ": " + Explain(exception);
            return false;
        }
    }

    /// <summary>
    /// True when the database has item definitions in it.
    ///
    /// A database with no items is not a playable world: spawning has nothing to put on
    /// screen and the tutorial has nothing to teach.
    /// </summary>
    public bool HasReferenceData()
    {
        try
        {
            using var context = CreateContext();
            // Any() stops at the first row rather than counting the whole table.
            return context.ItemDefinitions.Any();
        }
        catch
        {
            // An unreadable database is the same not-yet-playable situation, and loading
            // the world is what repairs it - so report it as game data missing.
            return false;
        }
    }

    public bool ApplySeed(string seedFilePath, out string error)
    {
        error = string.Empty;
        if (!File.Exists(seedFilePath))
        {
            // A database without it has no items, no station and no drop tables, and the
            // tutorial cannot be completed on it.
            error = "No seed file at " + seedFilePath + ". Without it the world has no items, "
                + "no station and no drop tables, and the tutorial cannot be completed.";
            return false;
        }
        try
        {
            return RunSqlFile(seedFilePath, out error);
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Players, for the launcher's "Players" button.
    /// </summary>
    public List<PlayerRow> ListPlayers()
    {
        using var context = CreateContext();
        // Projected and materialised first, because the enum's ToString() for the label cannot be
        // translated to SQL.
        return context.Accounts
            .AsNoTracking()
            .OrderBy(a => a.Username)
            .Select(a => new { a.AccountId, a.PlayerId, a.Username, a.Role })
            .ToList()
            .Select(a => new PlayerRow(a.AccountId, a.PlayerId, a.Username, new UserRoleLabel((int)a.Role, a.Role.ToString())))
            .ToList();
    }

    public bool SetRole(Guid accountId, UserRole role, out string error)
    {
        error = string.Empty;
        try
        {
            using var context = CreateContext();
            var account = context.Accounts.FirstOrDefault(a => a.AccountId == accountId);
            if (account is null)
            {
                error = "That player has never joined this server.";
                return false;
            }
            account.Role = role;
            // A manual assignment replaces the timed one, so the expiry has to go with it.
            account.RoleExpiresAt = null;
            account.UpdatedAt = DateTime.UtcNow;
            context.SaveChanges();
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Delete world state, keeping staff accounts.
    ///
    /// One table at a time with the failures swallowed, because derived tables differ
    /// between builds and a wipe that stops at the first one missing leaves a database
    /// neither version of the server would want.
    /// </summary>
    public bool WipeWorld(out string error)
    {
        error = string.Empty;

        // Children before parents, because some of these have no ON DELETE CASCADE.
        var statements = new[]
        {
            "DELETE FROM \"InventoryStacks\"",
            "DELETE FROM \"InventoryActions\"",
            "DELETE FROM \"StorageContainers\"",
            "DELETE FROM \"AccountResearchJobs\"",
            "DELETE FROM \"AccountUnlockedModules\"",
            "DELETE FROM \"PlayerStates\"",
            "DELETE FROM \"AuthSessions\"",
            "DELETE FROM \"LoginAttempts\"",
            "DELETE FROM world_spawned_entities",
            // Staff keep their accounts, everyone else starts clean.
            "DELETE FROM \"Accounts\" WHERE \"Role\" < 12",
        };

        try
        {
            using var context = CreateContext();
            using var transaction = context.Database.BeginTransaction();
            foreach (var statement in statements)
            {
                // In PostgreSQL a failed statement aborts the whole transaction, so each step gets
                // a savepoint to roll back to and the later deletes can still run.
                transaction.CreateSavepoint("wipe_step");
                try
                {
#pragma warning disable EF1002 // fixed, hardcoded statements above - none of them is user input
                    context.Database.ExecuteSqlRaw(statement);
#pragma warning restore EF1002
                }
                catch (Exception exception)
                {
                    // A table the build manages to not have is not a failure of the wipe.
                    transaction.RollbackToSavepoint("wipe_step");
                    Console.WriteLine($"  skipped: {statement} ({exception.GetBaseException().Message})");
                }
            }
            // All deletes commit together, so a connection lost part way through leaves the world
            // as it was.
            transaction.Commit();
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// A row in the players list. A named record rather than an anonymous type, because the UI
    /// wants a data-bound grid and those bind through reflection on named properties.
    /// </summary>
    public sealed record PlayerRow(Guid AccountId, int PlayerId, string Username, UserRoleLabel Role);

    /// <summary>Role as both number and name, for display without a lookup in the UI layer.</summary>
    public readonly record struct UserRoleLabel(int Value, string Name) { public override string ToString() => Name; }
}
