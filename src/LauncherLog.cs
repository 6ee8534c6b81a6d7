using System;
using System.IO;
using System.Text;

namespace VelteDor.Launcher;

/// <summary>
/// A full record of the launcher's own activity, kept on disk.
///
/// Every line the launcher writes is also appended here, in full, so problems that
/// happened hours ago are still there to be read.
///
/// Writes never throw: a record of what went wrong must not be able to become a
/// problem in itself.
/// </summary>
public static class LauncherLog
{
    /// <summary>Past this, the log is rolled once rather than growing without bound.</summary>
    private const long MaxBytes = 2L * 1024 * 1024;

    /// <summary>
    /// One lock serialises Start and Write across threads so lines never interleave within the
    /// file.
    /// </summary>
    private static readonly object Gate = new();
    private static string _path = string.Empty;
    private static bool _broken;

    /// <summary>Opens the log for this session. Safe to call once, at startup.</summary>
    public static void Start(LauncherPaths paths)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(paths.LogDir);
                _path = paths.LauncherLogFile;
                // Starting again clears an earlier failure, so a new session gets a fresh attempt
                // at logging.
                _broken = false;
                // Rolling happens before the session banner, so the banner opens the new file.
                Roll();

                Append($"{Environment.NewLine}=================================================={Environment.NewLine}" +
                       $"Launcher session started {DateTime.Now:yyyy-MM-dd HH:mm:ss} " +
                       $"({System.TimeZoneInfo.Local.StandardName}){Environment.NewLine}" +
                       $"=================================================={Environment.NewLine}");
            }
            catch
            {
                _broken = true;
            }
        }
    }

    /// <summary>Records one line from the launcher. Never throws.</summary>
    public static void Write(string message)
    {
        lock (Gate)
        {
            // Writes before Start, or after any failure, are dropped silently.
            if (_broken || string.IsNullOrEmpty(_path))
            {
                return;
            }

            try
            {
                // Every log line carries its own time.
                var stamp = DateTime.Now.ToString("HH:mm:ss");
                // Trimming first stops a trailing newline from producing an empty indented line;
                // CRLF and LF both split the same way.
                var lines = message.TrimEnd().Replace("\r\n", "\n").Split('\n');
                var text = new StringBuilder(lines[0].Length + stamp.Length + 4);
                text.Append(stamp).Append("  ").Append(lines[0]).Append(Environment.NewLine);
                for (var i = 1; i < lines.Length; i++)
                {
                    // A continuation line (a nested exception, a path) is indented so the entry
                    // still reads as one entry rather than as three unrelated ones.
                    text.Append("          ").Append(lines[i]).Append(Environment.NewLine);
                }

                Append(text.ToString());
            }
            catch
            {
                // Out of disk or a locked file: stop logging, not the session.
                _broken = true;
            }
        }
    }

    /// <summary>
    /// Moves an oversized log aside once per session, so the file stays bounded.
    /// </summary>
    private static void Roll()
    {
        // Past 2 MiB (2,097,152 bytes) the file is renamed to ".old", replacing any earlier one,
        // so at most about two files' worth is kept.
        if (string.IsNullOrEmpty(_path) || !File.Exists(_path) || new FileInfo(_path).Length < MaxBytes)
        {
            return;
        }

        var previous = _path + ".old";
        try
        {
            if (File.Exists(previous))
            {
                File.Delete(previous);
            }

            File.Move(_path, previous);
        }
        catch
        {
            // If the old file will not move, the session still starts; it just appends to it.
        }
    }

    private static void Append(string text)
    {
        if (!string.IsNullOrEmpty(_path))
        {
            // No byte-order mark, so appended sessions never leave marks in the middle of the
            // file.
            File.AppendAllText(_path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
    }
}
