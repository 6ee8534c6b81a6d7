using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VelteDor.Launcher;

/// <summary>
/// The application icon, shown in the title bar and the taskbar.
///
/// It is embedded in the assembly rather than shipped as a loose file, because a single-file
/// publish of the launcher has nothing on disk beside the exe - a relative path to an .ico
/// would simply not be there once the user double-clicks it in Downloads.
/// </summary>
public static class AppIcon
{
    /// <summary>
    /// Looked up by exact manifest name, so it only matches if the build embeds the file under this
    /// name with no namespace prefix.
    /// </summary>
    private const string IconResourceName = "server_icon.ico";

    private static readonly object Gate = new();
    private static Icon? _icon;
    /// <summary>
    /// Set even when loading fails, so a missing icon is looked for once per process rather than on
    /// every form.
    /// </summary>
    private static bool _tried;

    /// <summary>The loaded icon, or null if it could not be read (in which case the default window icon stays).</summary>
    public static Icon? Value
    {
        get
        {
            // The lock makes the first read do the load once, even if several forms open on
            // different threads at the same time.
            lock (Gate)
            {
                if (_tried)
                {
                    return _icon;
                }
                _tried = true;
                _icon = Load();
                return _icon;
            }
        }
    }

    /// <summary>Apply the icon to a form.</summary>
    public static void Apply(Form form)
    {
        var icon = Value;
        if (icon is null)
        {
            return;
        }
        // A failure to set the icon leaves the form usable with the default one, which is the same
        // outcome as having no icon.
        try
        {
            form.Icon = icon;
            form.ShowIcon = true;
        }
        catch
        {
        }
    }

    private static Icon? Load()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResourceName);
            if (stream is not null)
            {
                return new Icon(stream);
            }
        }
        catch
        {
        }

        // Fall back to the exe's own icon resource, so a build that failed to embed the .ico
        // still shows *something* rather than the blank Windows default.
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
            {
                // This gives the icon the exe carries, or the shell's generic one when it has
                // none.
                return Icon.ExtractAssociatedIcon(exe);
            }
        }
        catch
        {
        }

        return null;
    }
}
