using System.Security.Cryptography;
using System.IO;
using System.Net.Http;

namespace VelteDor.Launcher;

/// <summary>
/// How <see cref="ServerUpdater.TryUpdate"/> ended, so the launcher can say what happened.
/// </summary>
public enum UpdateOutcome
{
    /// <summary>No update check was attempted (no key, not configured).</summary>
    Disabled,
    /// <summary>Already at the published version.</summary>
    UpToDate,
    /// <summary>A newer version was installed. Restart so it takes effect.</summary>
    Updated,
    /// <summary>The update service could not be reached. Safe to start locally.</summary>
    CheckFailed,
    /// <summary>An update was available but could not be completed.</summary>
    UpdateFailed,
    /// <summary>An update was on offer but failed verification, so it was ignored.</summary>
    Rejected,
}

/// <summary>
/// Purpose: bring an installed 0G Nova Adventure server up to the published version
/// before it is run.
///
/// What it does: reads the update service's signed manifest, refuses anything that is
/// not signed by the publisher, works out which files are new or changed, downloads
/// each to a staging folder and checks its hash, and only then moves it into place.
/// Database scripts are placed in the script folder for the caller to apply. The
/// player's own data is never touched: configuration, data, logs and the server
/// environment are excluded from every update step.
///
/// Manifests are RSA-signed with the publisher's key and every downloaded file is
/// SHA-256 checked. A file that cannot be deleted, such as the running launcher, is
/// renamed aside before its replacement is moved in.
/// </summary>
public sealed class ServerUpdater
{
    public const string DefaultBaseUrl = "https://game-updates.example/updates";

    // A download with no bytes for this long is abandoned rather than left to hang.
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(90);

    // The small metadata files are one quick fetch, so a dead host is given far less
    // time to delay startup than a large download is.
    private static readonly TimeSpan MetadataTimeout = TimeSpan.FromSeconds(60);

    // Files smaller than this download silently; larger ones report their progress.
    private const long ProgressThreshold = 8 * 1024 * 1024;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(5);

    // Configuration, data, logs, the server environment and the applied-script log are
    // personal to the install and are never replaced by an update.
    private static readonly string[] ProtectedPaths = new[]
    {
        "config.json",
        "data/",
        "logs/",
        "server/server.env",
        "sql/applied.log",

        // Written by ServerVersion.Write. A manifest carrying its own copy would
        // otherwise overwrite it, so the version reported could disagree with the
        // files actually installed.
        "version.txt",
    };

    private readonly LauncherPaths _paths;
    private readonly Action<string> _say;
    private readonly string _baseUrl;
    private readonly string _channel;

    /// <summary>True when the running launcher itself was replaced this pass.</summary>
    public bool LauncherReplaced { get; private set; }

    /// <summary>The version this run reported, or <c>unknown</c> when there is none.</summary>
    public string CurrentVersion { get; private set; } = "unknown";

    /// <summary>How the run ended.</summary>
    public UpdateOutcome Outcome { get; private set; } = UpdateOutcome.Disabled;

    /// <summary>
    /// The version the installed files were last stamped with (from <c>version.txt</c>,
    /// falling back to the update state), or <c>unknown</c> when nothing has tracked
    /// one.
    /// </summary>
    public string InstalledVersion { get; private set; } = ServerVersion.Unknown;

    /// <summary>
    /// The database scripts the service last published, or nothing when no manifest
    /// has been read.
    /// </summary>
    public IReadOnlyList<UpdateFile> SqlScripts { get; private set; } = Array.Empty<UpdateFile>();

    public ServerUpdater(LauncherPaths paths, Action<string> say, string? baseUrl = null)
    {
        _paths = paths;
        _say = say;
        // An explicit argument wins over the ZEROG_UPDATE_URL variable, which wins over the
        // default. The trailing slash is trimmed because every URL below adds its own "/".
        _baseUrl = (baseUrl ?? Environment.GetEnvironmentVariable("ZEROG_UPDATE_URL")
                   ?? DefaultBaseUrl).TrimEnd('/');

        // The channel picks both the manifest folder on the service and the value the signed
        // manifest must name, so a Windows install can never take a Linux package.
        _channel = OperatingSystem.IsWindows() ? "server-windows" : "server-linux";
    }

    /// <summary>
    /// Check for an update and install it if there is one. Never throws: anything that
    /// goes wrong — no network, a slow mirror, a bad signature — leaves the server in
    /// its current, working state.
    /// </summary>
    public bool TryUpdate()
    {
        // Read before anything can fail, so CurrentVersion holds the installed version even when
        // the check throws or is skipped.
        InstalledVersion = ServerVersion.Read(_paths).Version;
        CurrentVersion = InstalledVersion;

        // Every exception ends here as CheckFailed, including a manifest path that LocalPathOf
        // refuses, so the launcher still starts the installed version.
        try
        {
            return Run();
        }
        catch (Exception ex)
        {
            _say("Could not check for updates: " + ex.Message);
            _say("Starting with the version already installed.");
            Outcome = UpdateOutcome.CheckFailed;
            return false;
        }
    }

    private bool Run()
    {
        // The sweep runs first, before any early return, so copies renamed aside on the previous
        // run are cleared even when updates are off or the service is down.
        SweepReplacedFiles();

        UpdateState state;

        var publicKeyPem = ReadUpdateKey();
        // An empty key only comes from ReadUpdateKey when both the local files and the built-in
        // key are unusable, and without a key no manifest could be verified.
        if (publicKeyPem.Length == 0)
        {
            _say("No update key in this folder, so updates are turned off for this install.");
            Outcome = UpdateOutcome.Disabled;
            return false;
        }

        using var http = new HttpClient();
        // The client-wide timeout is disabled so it cannot cut off a large download that is still
        // making progress. Each request is bounded by its own token instead.
        http.Timeout = Timeout.InfiniteTimeSpan; // each download carries its own cancellation below

        _say("Checking for updates...");
        var manifestBytes = TryDownload(http, $"{_baseUrl}/{_channel}/manifest.json", MetadataTimeout);
        if (manifestBytes is null)
        {
            _say("The update service could not be reached. Starting with the version already installed.");
            Outcome = UpdateOutcome.CheckFailed;
            return false;
        }

        // A missing signature counts as Rejected rather than CheckFailed, because the manifest
        // itself was reachable.
        var signatureBytes = TryDownload(http, $"{_baseUrl}/{_channel}/manifest.sig", MetadataTimeout);
        if (signatureBytes is null)
        {
            _say("This update is not signed, so it was not applied.");
            Outcome = UpdateOutcome.Rejected;
            return false;
        }

        // The signature is checked against the raw bytes before they are parsed, so nothing from
        // an unverified manifest is ever used.
        if (!UpdateManifest.VerifySignature(manifestBytes, System.Text.Encoding.UTF8.GetString(signatureBytes),
                publicKeyPem, out var signatureError))
        {
            _say(signatureError);
            Outcome = UpdateOutcome.Rejected;
            return false;
        }

        var manifest = UpdateManifest.Parse(manifestBytes);
        if (manifest is null)
        {
            _say("The update service sent something this version could not read. Skipping.");
            Outcome = UpdateOutcome.Rejected;
            return false;
        }

        // The channel is checked after the signature, so a correctly signed package for the other
        // platform is still refused.
        if (!string.Equals(manifest.Channel, _channel, StringComparison.OrdinalIgnoreCase))
        {
            _say($"The update service offered a '{manifest.Channel}' package to a '{_channel}' server. Skipping.");
            Outcome = UpdateOutcome.Rejected;
            return false;
        }

        // This is published before the download decision, so the caller can seed or apply scripts
        // even when nothing new is downloaded.
        SqlScripts = manifest.SqlScripts;
        state = UpdateState.Load(_paths.UpdateStateFile);

        var needed = manifest.Files.Where(NeedsDownload).ToList();
        // A script is skipped when it is already recorded as applied or when its file is already
        // waiting in the sql folder. This keeps an applied script from being fetched again after
        // the runner deletes it.
        var newSql = manifest.SqlScripts
            .Where(s => !state.AppliedSql.Contains(s.Name) && !File.Exists(Path.Combine(_paths.SqlDir, s.Name)))
            .ToList();

        if (needed.Count == 0 && newSql.Count == 0)
        {
            _say($"Up to date ({manifest.Version}).");
            // The Up to date path still records the release and stamps the version, so a manual
            // file copy that already matches the hashes is acknowledged.
            state.LastVersion = manifest.Version;
            // A release that only drops files still has them removed, before the known set is
            // replaced.
            RemoveDropped(state.KnownFiles, manifest);
            // Record the shipped set even when nothing changed, so the list of known
            // files always matches the current release.
            state.KnownFiles = manifest.Files.Select(f => f.Name).ToList();
            state.Save(_paths.UpdateStateFile);

            // Stamp the version here too, so version.txt follows the published release
            // even when no file had to be written.
            StampVersion(manifest.Version);
            Outcome = UpdateOutcome.UpToDate;
            return false;
        }

        // Sizes come from the manifest, not the download. For example, 3 files of 4 MB plus one 1
        // MB script are reported as 13.0 MB.
        var size = needed.Sum(f => f.Size) + newSql.Sum(f => f.Size);
        _say($"Update available: {manifest.Version} ({needed.Count} file(s), {newSql.Count} database script(s), {Megabytes(size)}).");

        var staging = Path.Combine(_paths.DataDir, "update-staging");
        // Leftovers from an interrupted earlier run are cleared, so no stale file can be mistaken
        // for a fresh download.
        DeleteDirectory(staging);
        Directory.CreateDirectory(staging);

        try
        {
            // Download and verify everything first. Nothing in the install is touched
            // until the whole set is in hand, so a dropped connection cannot leave the
            // server half replaced.
            foreach (var file in needed)
            {
                var local = Path.Combine(staging, file.Name.Replace('/', Path.DirectorySeparatorChar));
                if (!FetchVerified(http, $"{_baseUrl}/{_channel}/files/{file.Name}", file, local))
                {
                    Outcome = UpdateOutcome.UpdateFailed;
                    return false;
                }
            }

            foreach (var script in newSql)
            {
                var local = Path.Combine(staging, "sql", script.Name);
                if (!FetchVerified(http, $"{_baseUrl}/sql/{script.Name}", script, local))
                {
                    Outcome = UpdateOutcome.UpdateFailed;
                    return false;
                }
            }

            // Installing only starts after every fetch has verified. A failure returns first, and
            // the finally block removes the staged files.
            InstallStaged(staging, needed, newSql);
            // The previous run's KnownFiles must be read before they are overwritten below, or
            // nothing could ever be found to remove.
            var removed = RemoveDropped(state.KnownFiles, manifest);

            state.LastVersion = manifest.Version;
            state.KnownFiles = manifest.Files.Select(f => f.Name).ToList();
            state.Save(_paths.UpdateStateFile);

            StampVersion(manifest.Version);

            Outcome = UpdateOutcome.Updated;
            _say($"Updated to {manifest.Version}: {needed.Count} file(s) written"
                 + (removed > 0 ? $", {removed} removed." : "."));

            if (newSql.Count > 0)
                _say($"{newSql.Count} database script(s) will be applied next.");

            return true;
        }
        finally
        {
            // This runs on every exit from the try, including the early failure returns.
            DeleteDirectory(staging);
        }
    }

    /// <summary>
    /// A file is downloaded when it is absent or its content differs from the published
    /// hash. Comparing content rather than trusting a change list means a copy that went
    /// missing is repaired on the next run.
    /// </summary>
    private bool NeedsDownload(UpdateFile file)
    {
        // A protected file is never downloaded, even when the manifest lists it with a different
        // hash.
        if (IsProtected(file.Name))
            return false;

        var local = LocalPathOf(file.Name);
        if (!File.Exists(local))
            return true;

        try
        {
            return !string.Equals(UpdateManifest.Sha256File(local), file.Hash, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A file that cannot be hashed, for example because it is locked or unreadable, is
            // treated as changed rather than as current.
            return true;
        }
    }

    private bool FetchVerified(HttpClient http, string url, UpdateFile expected, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // The client timeout on a HttpClient bounds the whole response, which a large
        // download on a slow link can legitimately run past while making constant
        // progress. This one is a rolling window instead: it is pushed back every time
        // bytes arrive, so only a download that has genuinely stopped is abandoned.
        using var cancel = new CancellationTokenSource(StallTimeout);

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed into
            // the file instead of being buffered in memory.
            using var response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                _say($"Could not download {expected.Name} ({(int)response.StatusCode} {response.ReasonPhrase}). The update was not applied.");
                return false;
            }

            using var stream = response.Content.ReadAsStreamAsync(cancel.Token).GetAwaiter().GetResult();
            using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            var buffer = new byte[81920];
            long read = 0;
            // The size comes from the manifest. A size of 0 never reaches the percentage branch,
            // which avoids dividing by zero.
            var loud = expected.Size >= ProgressThreshold;
            var lastSaid = DateTime.UtcNow;

            if (loud)
                _say($"  downloading {expected.Name} ({Megabytes(expected.Size)})...");

            while (true)
            {
                var n = stream.ReadAsync(buffer, cancel.Token).GetAwaiter().GetResult();
                if (n == 0)
                    break;

                // Each chunk that arrives pushes the deadline back by another 90 seconds, so only
                // 90 seconds with no bytes cancels the download.
                cancel.CancelAfter(StallTimeout);

                output.Write(buffer, 0, n);
                // The hash is built from the same bytes that are written, so the file does not
                // have to be read back from disk.
                hash.AppendData(buffer, 0, n);
                read += n;

                if (loud && DateTime.UtcNow - lastSaid >= ProgressInterval)
                {
                    lastSaid = DateTime.UtcNow;
                    _say(expected.Size > 0
                        ? $"    {read * 100 / expected.Size}% ({Megabytes(read)} of {Megabytes(expected.Size)})"
                        : $"    {Megabytes(read)}");
                }
            }

            var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(actual, expected.Hash, StringComparison.OrdinalIgnoreCase))
            {
                _say($"{expected.Name} did not match its signed hash. The update was not applied.");
                return false;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            _say($"Could not download {expected.Name}: nothing arrived for {StallTimeout.TotalSeconds:N0} seconds. The update was not applied.");
            return false;
        }
        catch (Exception ex)
        {
            _say($"Could not download {expected.Name}: {ex.Message} The update was not applied.");
            return false;
        }
    }

    private static string Megabytes(long bytes) => $"{bytes / 1024.0 / 1024.0:N1} MB";

    /// <summary>
    /// Move the verified downloads into the install. A file that cannot be deleted,
    /// such as the running launcher, is renamed out of the way first; the staged copy
    /// replaces it, and the old one is cleaned up on the next run.
    /// </summary>
    private void InstallStaged(string staging, List<UpdateFile> files, List<UpdateFile> scripts)
    {
        // An empty ProcessPath yields an empty string, and the Length check below then keeps any
        // file from matching it.
        var self = Path.GetFullPath(Environment.ProcessPath ?? string.Empty);

        foreach (var file in files)
        {
            var from = Path.Combine(staging, file.Name.Replace('/', Path.DirectorySeparatorChar));
            var to = LocalPathOf(file.Name);

            Directory.CreateDirectory(Path.GetDirectoryName(to)!);

            ReplaceFile(from, to);

            // The case-insensitive comparison matches how the running launcher is found on
            // Windows. LauncherReplaced tells the caller a restart is needed.
            if (self.Length > 0 && string.Equals(to, self, StringComparison.OrdinalIgnoreCase))
                LauncherReplaced = true;
        }

        Directory.CreateDirectory(_paths.SqlDir);
        foreach (var script in scripts)
        {
            // Scripts go to the sql folder rather than being run, because SqlScriptRunner applies
            // them later in name order.
            File.Move(Path.Combine(staging, "sql", script.Name),
                      Path.Combine(_paths.SqlDir, script.Name), overwrite: true);
        }
    }

    /// <summary>
    /// A file that is in use usually cannot be deleted but can still be renamed, so the new copy
    /// can take its path.
    /// </summary>
    private static void ReplaceFile(string from, string to)
    {
        if (File.Exists(to))
        {
            try
            {
                File.Delete(to);
            }
            catch (IOException)
            {
                // The file is open, normally because it is the launcher this process is
                // running from. Rename it aside; a later run removes it.
                File.Move(to, to + ".old-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), overwrite: true);
            }
            catch (UnauthorizedAccessException)
            {
                // A read-only or access-denied file is also moved aside. If the move fails too,
                // the exception propagates and TryUpdate reports CheckFailed.
                File.Move(to, to + ".old-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), overwrite: true);
            }
        }

        File.Move(from, to, overwrite: true);
    }

    /// <summary>Remove copies an earlier run renamed aside once they are no longer locked.</summary>
    private void SweepReplacedFiles()
    {
        try
        {
            // The pattern matches the ".old-" suffix from ReplaceFile anywhere under the install,
            // including subfolders.
            foreach (var path in Directory.EnumerateFiles(_paths.Root, "*.old-*", SearchOption.AllDirectories))
            {
                try { File.Delete(path); }
                catch { /* still in use this run; the next one will get it */ }
            }
        }
        catch { }
    }

    /// <summary>
    /// Delete files the previous release shipped that this one no longer does. Only
    /// things recorded as published before are considered, so a file the operator added
    /// by hand is never touched, and the player's own data is filtered out again here.
    /// </summary>
    private int RemoveDropped(List<string> previouslyKnown, UpdateManifest manifest)
    {
        var current = new HashSet<string>(manifest.Files.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        var removed = 0;

        foreach (var name in previouslyKnown)
        {
            // The name is checked against the current manifest case-insensitively, so a file that
            // only changed case is not deleted.
            if (current.Contains(name) || IsProtected(name))
                continue;

            var local = LocalPathOf(name);
            if (!File.Exists(local))
                continue;

            try
            {
                File.Delete(local);
                removed++;
            }
            catch
            {
                // Still in use this run; the next one will get it.
            }
        }

        return removed;
    }

    /// <summary>Map a manifest path onto the install folder, refusing anything that escapes it.</summary>
    private string LocalPathOf(string name)
    {
        // GetFullPath resolves "..", so an entry such as "../x" ends up outside the root and is
        // refused. Here it throws rather than being skipped.
        var candidate = Path.GetFullPath(Path.Combine(_paths.Root, name.Replace('/', Path.DirectorySeparatorChar)));
        var root = Path.GetFullPath(_paths.Root);

        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Update entry '{name}' points outside the install folder.");

        return candidate;
    }

    private static bool IsProtected(string name)
    {
        // Backslashes and a leading slash are normalised, so "\\data\\x" and "/data/x" still hit
        // the "data/" prefix rule.
        var normalised = name.Replace('\\', '/').TrimStart('/');
        // An entry ending in "/" protects a whole folder by prefix. Any other entry must match one
        // exact file path.
        return ProtectedPaths.Any(p => p.EndsWith('/')
            ? normalised.StartsWith(p, StringComparison.OrdinalIgnoreCase)
            : normalised.Equals(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Record the version the files on disk now are, for the launcher and the script updater.</summary>
    private void StampVersion(string version)
    {
        // A manifest without a version never overwrites an existing stamp with a blank one.
        if (string.IsNullOrWhiteSpace(version))
            return;

        CurrentVersion = version;

        if (!ServerVersion.Write(_paths.VersionFile, version, _channel))
            _say("Could not write version.txt — the version shown may be out of date.");
    }

    /// <summary>
    /// The verifying public key. An invalid file on disk falls through to the built-in
    /// key rather than failing, and the fallback's own failure is reported rather than
    /// swallowed, so a broken build is distinguishable from a corrupt local file.
    /// </summary>
    private string ReadUpdateKey()
    {
        // The update-specific key file is tried before the general public key. The first one that
        // imports is used.
        foreach (var candidate in new[] { _paths.UpdatePublicKeyFile, _paths.PublicKeyFile })
        {
            try
            {
                if (!File.Exists(candidate))
                    continue;

                var text = File.ReadAllText(candidate);
                // Validate by actually importing it; a corrupt file falls through to the
                // built-in key rather than silently disabling updates for the install.
                using var check = RSA.Create();
                check.ImportFromPem(text);
                return text;
            }
            catch (Exception ex)
            {
                _say($"Ignoring {Path.GetFileName(candidate)}: it is not a usable public key ({ex.GetType().Name}).");
            }
        }

        try
        {
            using var fallback = RSA.Create();
            fallback.ImportFromPem(EmbeddedUpdateKey.PublicKeyPem);
            return EmbeddedUpdateKey.PublicKeyPem;
        }
        catch (Exception ex)
        {
            _say("The built-in update key is unusable (" + ex.GetType().Name + "). Updates are off.");
            return string.Empty;
        }
    }

    /// <summary>
    /// Any failure, whether a non-success status, a timeout or a network error, returns null. The
    /// caller cannot tell these apart and treats them all as unreachable.
    /// </summary>
    private static byte[]? TryDownload(HttpClient http, string url, TimeSpan timeout)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            // The token bounds both the request and the body read, so the metadata timeout covers
            // the whole fetch.
            var response = http.GetAsync(url, cancel.Token).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode
                ? response.Content.ReadAsByteArrayAsync(cancel.Token).GetAwaiter().GetResult()
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch { }
    }
}
