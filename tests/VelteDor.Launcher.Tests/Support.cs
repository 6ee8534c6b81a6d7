/*
 * Test helpers that start real processes, a real PostgreSQL and a loopback HTTP update channel.
 * Support creates temp folders, runs commands with their output captured, polls conditions and
 * runs single-value SQL queries. DatabaseFixture links a fresh folder's postgres/bin to the
 * machine's PostgreSQL, starts it once through PostgresController and gives each test its own new
 * database; xUnit shares one fixture across the "database" collection and stops the server on
 * disposal. LocalChannel serves its folder over HTTP, and Publish writes files, a JSON manifest of
 * their names, SHA-256 hashes and sizes, and an openssl signature of the exact manifest bytes.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Npgsql;
using VelteDor.Launcher;

namespace VelteDor.Launcher.Tests;

/// <summary>Paths, processes and waits the tests share.</summary>
internal static class Support
{
    /// <summary>The checkout, found by walking up to the folder that holds stubs/.</summary>
    public static readonly string Repo = FindRepo();

    /// <summary>Where the test network's stand-ins keep what they received (testnet.sh's RUN_DIR).</summary>
    public static string RunDir => Environment.GetEnvironmentVariable("VD_RUN") ?? "/tmp/velte-testnet";

    /// <summary>
    /// PG_BIN overrides the folder that BundlePostgres links to.
    /// </summary>
    public static string PostgresBin => Environment.GetEnvironmentVariable("PG_BIN") ?? "/usr/lib/postgresql/15/bin";

    /// <summary>
    /// Each call makes a new GUID-named folder under the system temp path, and nothing here deletes
    /// it.
    /// </summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "vd-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Returns the exit code with stdout followed by stderr in one string. Input is redirected only
    /// when given, and closing it lets a child that reads to end of input carry on.
    /// </summary>
    public static (int Code, string Output) Run(string exe, string arguments, string? input = null)
    {
        var info = new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input != null,
        };
        using var process = Process.Start(info)!;
        if (input != null)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
        }
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>Points a launcher folder's postgres/bin at the machine's PostgreSQL, as an install bundles it.</summary>
    public static void BundlePostgres(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "postgres"));
        // -sfn replaces an existing postgres/bin link rather than creating a link inside its
        // target. The exit code is not checked.
        Run("ln", $"-sfn \"{PostgresBin}\" \"{Path.Combine(root, "postgres", "bin")}\"");
    }

    /// <summary>
    /// Polls every 200 ms and checks once more after the deadline. A condition that turns true
    /// during the last sleep still counts, and a value of 0 or less gives a single check.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            Thread.Sleep(200);
        }
        return condition();
    }

    public static object? Scalar(string connectionString, string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("p" + i, values[i]);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Starts at the test binaries' folder and climbs until a parent holds stubs/. It throws if the
    /// filesystem root is passed.
    /// </summary>
    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>A bundled PostgreSQL of the tests' own, started once, handing out empty databases.</summary>
public sealed class DatabaseFixture : IDisposable
{
    private readonly PostgresController _postgres;

    public DatabaseFixture()
    {
        var root = Support.NewFolder();
        Support.BundlePostgres(root);
        _postgres = new PostgresController(new LauncherPaths(root)) { Port = 5434 };
        if (!_postgres.Start(out var error))
            throw new InvalidOperationException(error);
    }

    public string NewDatabase()
    {
        // "t_" plus 32 lowercase hex digits is a valid unquoted identifier, so it can be
        // interpolated, since CREATE DATABASE takes no parameters.
        var name = "t_" + Guid.NewGuid().ToString("N");
        Support.Scalar(_postgres.BuildMaintenanceConnectionString(), $"CREATE DATABASE {name}");
        // Keeps the controller's host, port and credentials and swaps in only the new database
        // name.
        return new NpgsqlConnectionStringBuilder(_postgres.BuildConnectionString()) { Database = name }.ConnectionString;
    }

    public void Dispose() => _postgres.Stop();
}

[CollectionDefinition("database")]
public sealed class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}

/// <summary>
/// An update channel served from a folder on loopback, laid out as ServerUpdater reads it and
/// signed with the stand-in publisher's key.
/// </summary>
public sealed class LocalChannel : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Folder { get; } = Support.NewFolder();
    public string BaseUrl { get; }

    public LocalChannel()
    {
        // The search starts at a random port from 18000 to 19999, which makes collisions between
        // channels in parallel tests less likely.
        var port = NetworkInfo.FindFreePort(18000 + new Random().Next(2000), NetworkInfo.IsPortFree);
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // Serve runs on a pool thread until Dispose closes the listener.
        Task.Run(Serve);
    }

    /// <summary>Writes the files, the manifest naming them (hashes from <paramref name="hashes"/> where given) and its signature.</summary>
    public byte[] Publish(string version, Dictionary<string, string> files, string channel = "server-linux",
        Dictionary<string, string>? sql = null, Dictionary<string, string>? hashes = null)
    {
        var entries = new List<string>();
        foreach (var file in files)
        {
            // Files always go under server-linux/files, whatever channel is named, because channel
            // is written only into the manifest.
            var path = Path.Combine(Folder, "server-linux", "files", file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file.Value);
            // A hash from hashes replaces the computed one, which lets a test publish a manifest
            // that does not match the file content.
            entries.Add(Entry(file.Key, file.Value, hashes != null && hashes.TryGetValue(file.Key, out var h) ? h : null, null));
        }
        var scripts = new List<string>();
        foreach (var script in sql ?? new())
        {
            Directory.CreateDirectory(Path.Combine(Folder, "sql"));
            // Scripts sit in sql/ at the channel root, not under server-linux.
            File.WriteAllText(Path.Combine(Folder, "sql", script.Key), script.Value);
            scripts.Add(Entry(script.Key, script.Value, null, "2026.12.10"));
        }
        // The JSON is built by interpolation without escaping, so names and the version must not
        // contain quotes or backslashes.
        var manifest = Encoding.UTF8.GetBytes(
            $"{{\"version\":\"{version}\",\"channel\":\"{channel}\",\"files\":[{string.Join(",", entries)}],\"sqlScripts\":[{string.Join(",", scripts)}]}}");
        File.WriteAllBytes(Path.Combine(Folder, "server-linux", "manifest.json"), manifest);
        var key = Path.Combine(Support.Repo, "stubs", "update-private.pem");
        var signed = Path.Combine(Folder, "sig.bin");
        // The SHA-256 digest of the manifest bytes is signed with the repository's
        // stubs/update-private.pem. A nonzero exit fails the test and shows openssl's output.
        var (code, output) = Support.Run("openssl", $"dgst -sha256 -sign \"{key}\" -out \"{signed}\" \"{Path.Combine(Folder, "server-linux", "manifest.json")}\"");
        Assert.True(code == 0, output);
        File.WriteAllText(Path.Combine(Folder, "server-linux", "manifest.sig"), Convert.ToBase64String(File.ReadAllBytes(signed)) + "\n");
        return manifest;
    }

    private static string Entry(string name, string content, string? hash, string? publishedIn)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(content);
        // Lowercase hex without dashes. The size is the UTF-8 byte count, not the character count.
        hash ??= BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        return $"{{\"name\":\"{name}\",\"hash\":\"{hash}\",\"size\":{bytes.Length}" +
               (publishedIn != null ? $",\"publishedIn\":\"{publishedIn}\"}}" : "}");
    }

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContext throws once the listener is closed, which ends the loop.
            try { context = _listener.GetContext(); }
            catch { return; }
            // The URL path maps into Folder, so /server-linux/manifest.json reads
            // Folder/server-linux/manifest.json. Anything missing gets a 404 with no body.
            var path = Path.Combine(Folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    /// <summary>
    /// Stops the listener and so Serve, but leaves Folder on disk.
    /// </summary>
    public void Dispose() => _listener.Close();
}
