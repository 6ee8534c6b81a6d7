using System.Text.Json.Serialization;

namespace VelteDor.Launcher;

/// <summary>
/// What the updater has already done, so a file is downloaded once and a database script
/// runs against the database once.
/// </summary>
/// <remarks>
/// Corrupt or missing state is treated as "nothing applied yet".
/// </remarks>
public sealed class UpdateState
{
    [JsonPropertyName("lastVersion")]
    public string LastVersion { get; set; } = string.Empty;

    /// <summary>Files the most recent manifest asked for, so a file dropped from a later release can be removed.</summary>
    [JsonPropertyName("knownFiles")]
    public List<string> KnownFiles { get; set; } = new();

    // Filled in place on load, so the set read from disk keeps its case-insensitive comparer.
    [JsonPropertyName("appliedSql")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public HashSet<string> AppliedSql { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static UpdateState Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return System.Text.Json.JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(path)) ?? new UpdateState();
        }
        catch { }

        return new UpdateState();
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

/// <summary>
/// The version the installed files are known to be, read from the install's own records.
/// </summary>
/// <remarks>
/// <c>version.txt</c> is read first; when it is absent or says <c>unknown</c>, the
/// last version recorded in the update state is used instead.
/// </remarks>
public sealed class ServerVersion
{
    public const string Unknown = "unknown";

    public string Version { get; init; } = Unknown;
    public string Built { get; init; } = string.Empty;
    public string Channel { get; init; } = string.Empty;

    /// <summary>True when there is a real version to act on or report.</summary>
    public bool IsKnown => Version.Length > 0 && Version != Unknown;

    /// <summary>
    /// What the installed files on disk were last stamped with: <c>version.txt</c>,
    /// falling back to the update state for an install that predates the stamp.
    /// Reads the files only, never the running server.
    /// </summary>
    public static ServerVersion Read(LauncherPaths paths)
    {
        var fromFile = ReadFile(paths.VersionFile);
        if (fromFile.IsKnown)
            return fromFile;

        // version.txt is absent or says unknown - the updater's own record of what it
        // has downloaded is the next best answer.
        var state = UpdateState.Load(paths.UpdateStateFile);
        return string.IsNullOrWhiteSpace(state.LastVersion)
            ? new ServerVersion()
            : new ServerVersion { Version = state.LastVersion.Trim() };
    }

    private static ServerVersion ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new ServerVersion();

            // "version=" rather than a bare string keeps the channel and build time next
            // to it, and lets the file grow without breaking a reader that predates a new
            // key. Unknown keys are ignored rather than treated as an error.
            string version = Unknown, built = string.Empty, channel = string.Empty;

            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;

                var eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;

                var key = line[..eq].Trim().ToLowerInvariant();
                var value = line[(eq + 1)..].Trim();

                switch (key)
                {
                    case "version": version = value; break;
                    case "built": built = value; break;
                    case "channel": channel = value; break;
                }
            }

            return new ServerVersion { Version = version, Built = built, Channel = channel };
        }
        catch
        {
            return new ServerVersion();
        }
    }

    /// <summary>Write the stamp after a successful update. Failure is non-fatal.</summary>
    public static bool Write(string path, string version, string channel)
    {
        try
        {
            File.WriteAllText(path,
                "# Written by the update service. Do not edit.\n"
                + $"version={version}\n"
                + $"built={DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z\n"
                + $"channel={channel}\n",
                new System.Text.UTF8Encoding(false));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
