using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace VelteDor.Launcher;

/// <summary>
/// How this launcher finds out that it has never been installed.
///
/// The steps this sets up run wherever the launcher sits, with no say in the matter, so an
/// unzipped download with no folder of its own is what produces the stray "data" and "server"
/// folders and the loose program files scattered beside it.
/// </summary>
public static class FirstRunInstall
{
    public const string LauncherExeName = "0GNA Server Launcher.exe";

    public const string InstallFolderName = "Zero G Nova Adventure Server";

    /// <summary>The launcher's former file name, which an older install may have left behind.</summary>
    private const string SupersededLauncherName = "GaltaRioServerLauncher.exe";

    /// <summary>The installer's own copy being run - left behind once the durable one is started.</summary>
    public const string InstalledFromArgument = "--installed-from";

    /// <summary>
    /// A place that already is the install. The game server writes into its data folder the moment
    /// it starts, and the game server downloader drops two folders of its own, so a directory
    /// counts even before there is a version file.
    /// </summary>
    public static bool LooksInstalled(LauncherPaths paths) =>
        Directory.Exists(paths.DataDir) || Directory.Exists(paths.ServerDir) || File.Exists(paths.VersionFile);

    /// <summary>
    /// Removes the copy the durable one was started from.
    /// </summary>
    /// <remarks>
    /// Best effort, and quiet about it. The launcher that wants the file gone may still be holding it,
    /// so this retries for a few seconds.
    /// </remarks>
    public static void CleanUpInstaller(string[] args)
    {
        // The marker counts only when a path follows it; a trailing marker with nothing after it
        // is ignored.
        var markerAt = Array.IndexOf(args, InstalledFromArgument);
        if (markerAt < 0 || markerAt + 1 >= args.Length) return;

        var original = args[markerAt + 1];
        var running = Environment.ProcessPath ?? string.Empty;
        // An empty path or a file already gone means there is nothing to clean up.
        if (original.Length == 0 || !File.Exists(original)) return;

        // Some other copy that was pointed back at itself never deletes itself.
        if (running.Length > 0 &&
            string.Equals(Path.GetFullPath(original), Path.GetFullPath(running), StringComparison.OrdinalIgnoreCase))
            return;

        // Fire and forget, so startup is never held up; 20 tries 250 ms apart gives the old
        // process about five seconds to let go of the file.
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    File.Delete(original);
                    break;
                }
                catch
                {
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }
        });
    }

    /// <summary>
    /// Deletes a launcher left behind under its former name, unless that is the copy running now.
    /// </summary>
    public static void RemoveSupersededLauncher()
    {
        try
        {
            // The null argument is passed the same way as in ShouldExitAfterInstall, so Root here
            // is the same folder it checks.
            var paths = new LauncherPaths(null);
            var leftover = Path.Combine(paths.Root, SupersededLauncherName);
            var running = Environment.ProcessPath ?? string.Empty;

            // A launcher started under its former name must never delete the file it is running
            // from.
            if (running.Length > 0 &&
                string.Equals(Path.GetFullPath(leftover), Path.GetFullPath(running),
                    StringComparison.OrdinalIgnoreCase))
                return;

            if (File.Exists(leftover)) File.Delete(leftover);
        }
        catch
        {
            // A loose file, not a user's game - never worth a dialog over.
        }
    }

    /// <summary>
    /// Offers somewhere to put the launcher, copies it there, and starts that copy.
    /// </summary>
    /// <returns>
    /// True if the caller should exit - the copy it needs to run did not exist when it was
    /// launched. The exe still coming from the unzipped download when it is not installed is
    /// what lets this run before anything exists.
    /// </returns>
    public static bool ShouldExitAfterInstall()
    {
        // Any sign of having run before means its paths already sit beside the exe.
        if (LooksInstalled(new LauncherPaths(null))) return false;

        var running = Environment.ProcessPath ?? string.Empty;
        // Without a real path to the running exe there is nothing to copy, so the launcher carries
        // on where it is.
        if (running.Length == 0 || !File.Exists(running)) return false;

        var downloadFolder = Path.GetDirectoryName(running) ?? AppContext.BaseDirectory;
        var suggested = Path.Combine(downloadFolder, InstallFolderName);

        using var dialog = new InstallLocationDialog(suggested);
        // Returning true on cancel means the caller exits without anything having been copied or
        // created.
        if (dialog.ShowDialog() != DialogResult.OK) return true;    // cancelled - nothing to run without it

        var chosen = dialog.InstallDir;
        try
        {
            Directory.CreateDirectory(chosen);

            var target = Path.Combine(chosen, LauncherExeName);
            // Case-insensitive, matching Windows paths, so choosing the folder the launcher
            // already runs from is not treated as a copy onto itself.
            var alreadyInTarget = string.Equals(Path.GetFullPath(running), Path.GetFullPath(target),
                StringComparison.OrdinalIgnoreCase);
            var copied = false;

            if (!alreadyInTarget)
            {
                // The launcher is usually running from here, and Windows locks a running exe against
                // overwriting - so this fails on a reinstall, and that is tolerable: the copy that
                // matters is already complete and in place. A first install has no target to fail on.
                var targetExists = File.Exists(target);
                try
                {
                    File.Copy(running, target, overwrite: true);
                    copied = true;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && targetExists)
                {
                }
            }

            // The data folder is what marks the chosen folder as installed - see LooksInstalled.
            Directory.CreateDirectory(Path.Combine(chosen, "data"));

            var start = new ProcessStartInfo
            {
                FileName = target,
                WorkingDirectory = chosen,
                UseShellExecute = true,
            };

            // The argument is added only after a real copy; when the target is the running exe,
            // the new copy would otherwise be told to delete itself, and when the copy failed, the
            // older copy started would delete this one.
            if (copied)
            {
                // Tells the new copy which one it was started from, so it can clean that one up.
                start.ArgumentList.Add(InstalledFromArgument);
                start.ArgumentList.Add(running);
            }

            Process.Start(start);

            // True even after a start, because the copy just started is the one that should keep
            // running.
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The server could not be installed there." + System.Environment.NewLine
                  + System.Environment.NewLine + ex.Message + System.Environment.NewLine
                  + System.Environment.NewLine
                  + "Try a folder inside your user account, such as Documents. Program Files needs " +
                    "administrator rights and is not a good home for a server that writes to itself.",
                "0G Nova Adventure - Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // True here as well, so a failed install never carries on running from the download
            // folder.
            return true;
        }
    }
}

/// <summary>
/// Asks for an install folder before anything is copied anywhere - copying speculatively means
/// ending up with a folder in a place nobody chose a few lines later.
/// </summary>
internal sealed class InstallLocationDialog : Form
{
    private readonly TextBox _path;

    /// <summary>
    /// Trimmed, so stray spaces around a pasted path never become part of the folder name.
    /// </summary>
    public string InstallDir => _path.Text.Trim();

    public InstallLocationDialog(string defaultDir)
    {
        Text = "0G Nova Adventure - Server";
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(560, 190);
        BackColor = Color.FromArgb(14, 18, 24);
        ForeColor = Color.FromArgb(226, 232, 240);
        Font = new Font("Segoe UI", 9.5f);

        var heading = new Label
        {
            Text = "Where should the server be installed?",
            Location = new Point(20, 20),
            Size = new Size(520, 24),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
        };

        var note = new Label
        {
            Text = "Everything goes in this one folder - the server, its database and its world. " +
                   "Nothing is written anywhere else, so moving or deleting the folder moves or " +
                   "deletes the whole server.",
            Location = new Point(20, 48),
            Size = new Size(520, 48),
            ForeColor = Color.FromArgb(148, 163, 184),
        };

        _path = new TextBox
        {
            Text = defaultDir,
            Location = new Point(20, 104),
            Size = new Size(430, 26),
            BackColor = Color.FromArgb(20, 25, 34),
            ForeColor = Color.FromArgb(226, 232, 240),
            BorderStyle = BorderStyle.FixedSingle,
        };

        var browse = new Button
        {
            Text = "Browse...",
            Location = new Point(460, 103),
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 37, 48),
            ForeColor = Color.FromArgb(226, 232, 240),
        };
        browse.FlatAppearance.BorderSize = 0;
        browse.Click += (_, _) => Browse();

        var install = new Button
        {
            Text = "Install",
            Location = new Point(440, 145),
            Size = new Size(100, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(59, 130, 246),
            ForeColor = Color.White,
        };
        install.FlatAppearance.BorderSize = 0;

        var cancel = new Button
        {
            Text = "Cancel",
            Location = new Point(332, 145),
            Size = new Size(100, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 37, 48),
            ForeColor = Color.FromArgb(226, 232, 240),
            DialogResult = DialogResult.Cancel,
        };
        cancel.FlatAppearance.BorderSize = 0;

        install.Click += (_, e) =>
        {
            // Only emptiness and invalid characters are checked here; a path that cannot be
            // created is caught later by CreateDirectory in ShouldExitAfterInstall.
            if (InstallDir.Length == 0 || InstallDir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                MessageBox.Show(this, "That is not a folder path this can use.", "Choose a folder",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The button carries no result of its own - Mono would close the form with it before
                // this handler runs - so a refusal leaves the dialog open for another try.
                return;
            }
            DialogResult = DialogResult.OK;
        };

        AcceptButton = install;
        CancelButton = cancel;
        Controls.AddRange([heading, note, _path, browse, install, cancel]);
    }

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose where to install the 0G Nova Adventure server",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };

        // Start the browser somewhere the typed path already exists, or it just lands in Desktop.
        var current = InstallDir;
        if (current.Length > 0)
        {
            // For a folder that does not exist yet, its parent is tried, so a typed new subfolder
            // still opens the browser near it.
            var start = Directory.Exists(current) ? current : Path.GetDirectoryName(current);
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
                dialog.SelectedPath = start;
        }

        if (dialog.ShowDialog(this) == DialogResult.OK)
            _path.Text = Path.Combine(dialog.SelectedPath, FirstRunInstall.InstallFolderName);
    }
}
