using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace VelteDor.Launcher;

/// <summary>
/// Reports a launcher exception back to the project, so a failure on a player's machine can
/// be fixed without them having to describe it by hand.
///
/// The upload runs off the calling thread and nothing throws out of it: a crash reporter that
/// crashes the thread it was called from is worse than no reporter at all.
/// </summary>
public static class CrashReporter
{
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("ZEROG_CRASH_URL") ?? "https://game-auth.example/api/crash-report";

    /// <summary>The tail of the log that travels with a report. Past this, bigger is not better.</summary>
    private const int MaxLogChars = 120 * 1024;

    /// <summary>How many reports one session may send, however many occurrences it produces.</summary>
    private const int MaxPerSession = 3;

    /// <summary>
    /// Shared for the whole process; one client per report would use up sockets during a burst of
    /// errors.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly object Gate = new();
    private static readonly HashSet<string> AlreadySent = new(StringComparer.Ordinal);
    private static int _sentThisSession;

    /// <summary>
    /// Queue a report of <paramref name="error"/>. Cheap to call, silent on any failure -
    /// the caller is already handling an error and owes it nothing further.
    /// </summary>
    public static void Report(string source, string error)
    {
        // Everything, the log read and the version read included, is inside this try, so a report
        // can never turn into a second exception.
        try
        {

        // Once a few reports are in, the rest add nothing.
        if (!ShouldSend(source, error))
        {
            return;
        }

        var log = Redact(ReadLogTail());
        var message = Redact(error ?? string.Empty);
        // The version read runs on the caller's thread before the upload is queued, so its cost is
        // paid inline.
        var serverVersion = VelteDor.Launcher.ServerVersion.Read(new LauncherPaths());
        var payload = new
        {
            clientType = "server-launcher/" + source,
            clientVersion = serverVersion.IsKnown ? serverVersion.Version : "unknown",
            clientChannel = serverVersion.Channel,
            operatingSystem = Environment.OSVersion.VersionString,
            message,
            log,
        };

        // Fire-and-forget: the returned task is dropped on purpose, and the inner catch keeps a
        // failed post from surfacing as an unobserved exception.
        _ = Task.Run(async () =>
        {
            try
            {
                using var response = await Http.PostAsJsonAsync(Endpoint, payload).ConfigureAwait(false);
                // Nothing is done with the answer. A dropped report is not worth telling anyone.
            }
            catch
            {
            }
        });

        }
        catch
        {
        }
    }

    /// <summary>
    /// Whether this error is still to be sent this session; spends one of the session's
    /// reports if so. The same error firing a hundred times - a poll loop against a dead
    /// service, say - is one problem, and one report of it.
    /// </summary>
    private static bool ShouldSend(string source, string error)
    {
        // The first line is the error itself; the rest of the stack is where it was raised.
        // Keying on the whole thing lets one problem masquerade as many, because every raise
        // site differs in exactly the detail that does not matter.
        var firstLine = (error ?? string.Empty).Replace("\r", string.Empty).Split('\n')[0].Trim();
        // For example, "ui" plus "IOException: file locked" is one key however many different
        // stack traces follow that first line.
        var key = source + "|" + firstLine;

        lock (Gate)
        {
            // The session cap is checked first, so once three reports are in, new keys are not
            // added and nothing more is sent.
            if (_sentThisSession >= MaxPerSession || !AlreadySent.Add(key))
            {
                return false;
            }
            // Increment and set insert happen under the same lock, so two threads cannot both
            // spend the last report.
            _sentThisSession++;
            return true;
        }
    }

    private static string ReadLogTail()
    {
        try
        {
            var file = new VelteDor.Launcher.LauncherPaths().LauncherLogFile;
            if (!File.Exists(file))
            {
                return "(no launcher log)";
            }
            // The launcher may be writing to this file as we read it, so the read must not be
            // exclusive.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The tail is cut in bytes, not characters, so the seek can land inside a multi-byte
            // UTF-8 character and the first decoded character may be garbled.
            if (stream.Length > MaxLogChars)
            {
                // On a 500 KB log this keeps the last 120 KB.
                stream.Seek(-MaxLogChars, SeekOrigin.End);
            }
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception exception)
        {
            return "(could not read the launcher log: " + exception.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Remove what does not belong in a report: the user's name out of any local path, join
    /// codes, and public IPv4 and IPv6 addresses.
    /// </summary>
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        try
        {
            var user = Environment.UserName;
            // Names of one or two letters are left alone, because replacing them would scrub those
            // letters out of every word in the log.
            if (user.Length > 2)
            {
                // Escaped so a user name containing regex metacharacters is matched literally.
                text = Regex.Replace(text, Regex.Escape(user), "<user>", RegexOptions.IgnoreCase);
            }
            // A join code, so it cannot be posted back to fish for access.
            text = Regex.Replace(text, @"\b[A-Z]{3,6}-[A-Z0-9]{2,4}-[A-Z0-9]{2,4}\b", "<join-code>");
            // Public addresses go; the ones this software actually uses - loopback, the LAN
            // itself, and the docker bridges a server is usually bound to - have to stay,
            // because a report that cannot say where the server was listening is half empty.
            text = Regex.Replace(text, @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b", match =>
                IsPrivate(match.Value) ? match.Value : "<public-ip>");
            // IPv6 the same way; loopback and link-local stay.
            text = Regex.Replace(text, @"(?<![\w:.])(?:[0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{0,4}(?![\w:.])", match =>
                LooksLikeIpv6(match.Value) ? "<public-ip6>" : match.Value);
            return text;
        }
        catch
        {
            // A report held back is missing data; a report with a name in it is leaking one.
            // When a scrub cannot run, the log goes as a stub.
            return "(the log could not be redacted, so it was not sent)";
        }
    }

    /// <summary>
    /// Whether a colon-separated match is an IPv6 address worth hiding, rather than loopback,
    /// link-local, or something else that merely has a few colons in it.
    /// </summary>
    private static bool LooksLikeIpv6(string value)
    {
        if (value.StartsWith("::1", StringComparison.Ordinal) || value.StartsWith("fe80", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Without "::", at least four colons are required, so times like 12:30:45 and similar
        // short colon runs are kept.
        var colons = value.Count(c => c == ':');
        if (!value.Contains("::", StringComparison.Ordinal))
        {
            return colons >= 4;
        }
        // With "::" the address is compressed, so two colons can already be a real address, such
        // as 2001::1.
        return colons >= 2;
    }

    private static bool IsPrivate(string address)
    {
        var octets = address.Split('.');
        // An octet above 255 fails the byte parse and counts as public, so the match gets
        // redacted.
        if (octets.Length != 4 || !byte.TryParse(octets[0], out var first) || !byte.TryParse(octets[1], out var second))
        {
            return false;
        }
        return first switch
        {
            10 => true,
            127 => true,
            192 => octets[1] == "168",
            172 => second >= 16 && second <= 31,
            169 => octets[1] == "254",
            0 => true,
            _ => false,
        };
    }
}
