using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace VelteDor.Launcher;

/// <summary>
/// Allows players on other machines to reach the server.
///
/// Binding the server to 0.0.0.0 is only half the job: Windows Firewall silently drops inbound
/// connections on every port that does not already have a rule, so a server that is "listening" can
/// still be completely unreachable. This adds the rule that goes with it.
///
/// Windows only for now; elsewhere the player opens the port in their own firewall.
/// </summary>
[SupportedOSPlatform("windows")]
public static class FirewallHelper
{
    /// <summary>
    /// Rules are found, replaced and deleted by this exact name, so renaming it strands any rule
    /// already added under the old one.
    /// </summary>
    public const string RuleName = "0G Nova Adventure Server";

    public static bool IsElevated()
    {
        try
        {
            // Any failure to read the token is reported as not elevated, which only routes the
            // change through the permission prompt instead.
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether a rule with our name already allows the port. Needs no elevation to read.</summary>
    public static bool RuleExists(int port)
    {
        var (code, output) = Run("netsh", $"advfirewall firewall show rule name=\"{RuleName}\" verbose");
        // A non-zero exit is what netsh gives when no rule has this name, so it counts as absent
        // rather than as an error.
        if (code != 0) return false;
        // "verbose" prints one per field; the port line reads "LocalPort:   8123".
        return output.Contains("LocalPort:") &&
               output.Split('\n').Any(line => line.Contains("LocalPort", StringComparison.OrdinalIgnoreCase) &&
                                              line.Split(':').Last().Trim() == port.ToString());
    }

    /// <summary>
    /// A UDP port of zero means no UDP rule is added; the TCP rule is still replaced.
    /// </summary>
    public static bool AllowPort(int port, out string error) => AllowPort(port, 0, out error);

    /// <summary>
    /// Allows TCP for the web client (and the account API riding on it) and, when <paramref name="udpPort"/> is set,
    /// UDP for the game's own transport - which is otherwise silently dropped, so a game server that is "running"
    /// will never answer a single packet.
    /// </summary>
    public static bool AllowPort(int port, int udpPort, out string error)
    {
        error = string.Empty;
        if (!OperatingSystem.IsWindows())
        {
            error = $"Automatic firewall rules are only implemented for Windows. On Linux, allow " +
                    $"inbound TCP {port} in your own firewall.";
            return false;
        }

        // Recreate it, so changing the port never leaves two rules behind.
        var script =
            $"netsh advfirewall firewall delete rule name=\"{RuleName}\" >nul 2>&1 & " +
            $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow " +
            $"protocol=TCP localport={port} profile=any";
        // Both protocols share the one rule name, so the single delete above clears both and a
        // later call without UDP drops the UDP rule.
        if (udpPort > 0)
            script += $" && netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow " +
                      $"protocol=UDP localport={udpPort} profile=any";

        if (IsElevated())
        {
            // The UDP add runs only after a good TCP add ("&&"), so a failed TCP add is the exit
            // code seen here.
            var (code, output) = Run("cmd.exe", "/c " + script);
            if (code == 0) return true;
            error = "The firewall rule could not be added: " + output.Trim();
            return false;
        }

        // Not elevated: hand off to an elevated process. This shows the Windows permission prompt once.
        return RunElevated("cmd.exe", "/c " + script, out error);
    }

    public static bool RemoveRule(out string error)
    {
        error = string.Empty;
        var script = $"netsh advfirewall firewall delete rule name=\"{RuleName}\"";
        if (IsElevated())
        {
            // The exit code is ignored: deleting a rule that is not there is still the wanted end
            // state.
            Run("cmd.exe", "/c " + script);
            return true;
        }
        // As above, a rule that is not there is no failure, so the delete's exit code is dropped.
        return RunElevated("cmd.exe", "/c " + script + " & exit 0", out error);
    }

    /// <summary>
    /// A runas process gives back no output, so failures are reported only by exit code, and a
    /// process still running after 30 seconds counts as failed.
    /// </summary>
    private static bool RunElevated(string exe, string arguments, out string error)
    {
        error = string.Empty;
        var start = new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = true,     // required for Verb = runas
            Verb = "runas",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            // Process.Start throws Win32Exception when the user declines the permission prompt,
            // which is why that case gets its own message.
            using var process = Process.Start(start);
            if (process == null)
            {
                error = "Windows did not start the firewall command.";
                return false;
            }
            process.WaitForExit(30000);
            if (!process.HasExited)
            {
                error = "The firewall command did not finish.";
                return false;
            }
            if (process.ExitCode != 0)
            {
                error = $"The firewall command failed (exit {process.ExitCode}).";
                return false;
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            error = "Administrator permission was declined, so the firewall was not changed.\n" +
                    "   You can add the rule yourself later by running this in an admin Command Prompt:\n" +
                    "     netsh advfirewall firewall add rule name=\"0G Nova Adventure Server\" dir=in " +
                    "action=allow protocol=TCP localport=<port>";
            return false;
        }
        catch (Exception ex)
        {
            error = "The firewall command could not be run: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns -1 with no output when the process cannot be started, and -1 with the exception
    /// message when starting throws.
    /// </summary>
    private static (int Code, string Output) Run(string exe, string arguments)
    {
        try
        {
            var start = new ProcessStartInfo(exe, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(start);
            if (process == null) return (-1, string.Empty);
            // Reading both streams to the end before waiting keeps a full pipe from stalling the
            // child; stdout is read first, so a child that fills stderr first can still block.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit(20000);
            // If the 20 second wait runs out, reading ExitCode on a process that has not exited
            // throws, and that becomes the (-1, message) result below.
            return (process.ExitCode, output);
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
