namespace VelteDor.Launcher;

/// <summary>
/// Applies the database scripts an update publishes, exactly once each, in order.
/// </summary>
/// <remarks>
/// Scripts are plain forward migrations in <c>sql/</c> and run in name order. A script
/// that has already run is recorded locally and never run again, and its file is
/// removed once it has been applied.
/// </remarks>
public sealed class SqlScriptRunner
{
    private readonly LauncherPaths _paths;
    private readonly DatabaseSetup _database;
    private readonly Action<string> _say;

    public SqlScriptRunner(LauncherPaths paths, DatabaseSetup database, Action<string> say)
    {
        _paths = paths;
        _database = database;
        _say = say;
    }

    /// <summary>How many scripts the last <see cref="ApplyPending"/> call ran.</summary>
    public int AppliedCount { get; private set; }

    /// <summary>
    /// Record the schema version the server has just built from <paramref name="schemaFilePath"/>,
    /// and mark every update it already includes as applied, so it never runs twice.
    /// </summary>
    /// <remarks>
    /// A published script whose release is at or before the schema version is taken to
    /// be part of that schema. A script that declares no release is never assumed to be
    /// present, and when the schema carries no version nothing is marked.
    /// </remarks>
    public void SeedFromSchema(string schemaFilePath, IReadOnlyList<UpdateFile> publishedScripts)
    {
        // The schema version is recorded even when it is empty, so the stored value always
        // reflects the last schema that was built.
        var schemaVersion = ReadSchemaVersion(schemaFilePath);
        WriteSchemaVersion(schemaVersion);

        if (string.IsNullOrEmpty(schemaVersion))
        {
            // No annotation means nothing can be assumed applied.
            _say("The schema carries no version, so every database update will be applied.");
            return;
        }

        _say("Database built from schema " + schemaVersion + ".");

        if (publishedScripts.Count == 0)
            return;

        var state = UpdateState.Load(_paths.UpdateStateFile);
        var seeded = new List<string>();

        foreach (var script in publishedScripts)
        {
            // A script that never declared a release cannot be proven to be in the
            // schema, so it still runs.
            if (string.IsNullOrEmpty(script.PublishedIn))
                continue;

            if (state.AppliedSql.Contains(script.Name))
                continue;

            // This is an ordinal string comparison, not a numeric one. For example, "1.10" sorts
            // before "1.9", so versions must be written in a form that sorts as text.
            if (string.CompareOrdinal(script.PublishedIn, schemaVersion) > 0)
                continue;

            state.AppliedSql.Add(script.Name);
            seeded.Add(script.Name);
            Record(script.Name, "IN SCHEMA");
            // Once a script is marked as in the schema, its downloaded file is removed so
            // ApplyPending will not meet it.
            TryDelete(Path.Combine(_paths.SqlDir, script.Name));
        }

        if (seeded.Count == 0)
            return;

        state.Save(_paths.UpdateStateFile);
        _say($"  {seeded.Count} update(s) already present in that schema, so they were not re-run.");
    }

    /// <summary>The schema version stamped into a <c>.sql</c> file, or <see cref="string.Empty"/>.</summary>
    /// <remarks>
    /// Reads only the file's own header, looking for a <c>schema-version:</c> comment.
    /// </remarks>
    public static string ReadSchemaVersion(string schemaFilePath)
    {
        try
        {
            if (!File.Exists(schemaFilePath))
                return string.Empty;

            using var reader = new StreamReader(schemaFilePath);

            // The annotation sits in the first few lines; no need to read the whole file.
            for (int i = 0; i < 20; i++)
            {
                var line = reader.ReadLine();
                if (line is null)
                    break;

                // Only SQL comment lines are searched, so a statement that happens to contain the
                // marker text is ignored.
                if (!line.StartsWith("--", StringComparison.Ordinal))
                    continue;

                var marker = line.IndexOf("schema-version:", StringComparison.OrdinalIgnoreCase);
                if (marker >= 0)
                    return line[(marker + "schema-version:".Length)..].Trim();
            }
        }
        catch { }

        return string.Empty;
    }

    private void WriteSchemaVersion(string schemaVersion)
    {
        try
        {
            Directory.CreateDirectory(_paths.DataDir);

            var payload =
                "{"
                + Environment.NewLine
                + "  \"schemaVersion\": \"" + schemaVersion + "\","
                + Environment.NewLine
                + $"  \"recordedAt\": \"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\""
                + Environment.NewLine
                + "}"
                + Environment.NewLine;

            File.WriteAllText(_paths.SchemaVersionFile, payload, new System.Text.UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>Apply every downloaded script that has not run yet. Stops at the first failure and returns false.</summary>
    public bool ApplyPending(out string error)
    {
        error = string.Empty;
        AppliedCount = 0;

        if (!Directory.Exists(_paths.SqlDir))
        {
            _say("No database updates are waiting.");
            return true;
        }

        // Files run in case-insensitive name order, so script names must sort in the order the
        // scripts are meant to apply.
        var scripts = Directory.GetFiles(_paths.SqlDir, "*.sql")
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (scripts.Count == 0)
        {
            _say("No database updates are waiting.");
            return true;
        }

        var state = UpdateState.Load(_paths.UpdateStateFile);

        _say($"Applying {scripts.Count} database update(s)...");

        foreach (var script in scripts)
        {
            var name = Path.GetFileName(script);

            // A file that is already recorded as applied is deleted without being run, so a
            // leftover copy cannot run twice.
            if (state.AppliedSql.Contains(name))
            {
                TryDelete(script);
                continue;
            }

            if (!_database.RunSqlFileForUpdate(script, out var output))
            {
                Record(name, "FAILED    " + output);
                error = name + " could not be applied:\r\n" + output;
                _say($"DATABASE UPDATE FAILED: {name}");
                _say(output);
                // Execution stops at the first failure, so no later script runs against a database
                // missing an earlier change. The failed script stays in place and is retried next
                // time.
                return false;
            }

            state.AppliedSql.Add(name);
            // The state is saved after each script, so an interruption partway through does not
            // re-run scripts that already succeeded.
            state.Save(_paths.UpdateStateFile);
            Record(name, "APPLIED");
            TryDelete(script);
            AppliedCount++;

            _say("  applied " + name);
        }

        return true;
    }

    /// <summary>A durable record of every script and when it ran, kept even after the file is removed.</summary>
    private void Record(string scriptName, string outcome)
    {
        try
        {
            Directory.CreateDirectory(_paths.SqlDir);
            // The padding to 9 characters lines up the outcome column, because "IN SCHEMA" is the
            // longest label.
            File.AppendAllText(_paths.AppliedSqlLog,
                $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z] {outcome,-9} {scriptName}{Environment.NewLine}",
                new System.Text.UTF8Encoding(false));
        }
        catch { }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch { }
    }
}
