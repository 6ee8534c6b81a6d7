using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteDor.Launcher;

/// <summary>
/// The launcher's memory between runs: its hosting settings, which advertised server this
/// install registered with, and the secret it registered it under.
/// </summary>
public sealed class LauncherState
{
    /// <summary>
    /// Keeps the file location out of the saved JSON; it is set by Load and never read from disk.
    /// </summary>
    [JsonIgnore]
    private string _path = string.Empty;

    [JsonPropertyName("gatewayPort")]
    public int GatewayPort { get; set; } = 8081;

    [JsonPropertyName("gamePort")]
    public int GamePort { get; set; } = 25312;

    [JsonPropertyName("sectorId")]
    public int SectorId { get; set; } = 1;

    [JsonPropertyName("seed")]
    public int Seed { get; set; } = 12345;

    /// <summary>Whether players on other machines may join.</summary>
    [JsonPropertyName("allowRemotePlayers")]
    public bool AllowRemotePlayers { get; set; }

    /// <summary>Set once the player has gone through the hosting setup.</summary>
    [JsonPropertyName("hostingConfigured")]
    public bool HostingConfigured { get; set; }

    /// <summary>The board this install registered with. Null until the first registration succeeds.</summary>
    [JsonPropertyName("rendezvousServerId")]
    public string? RendezvousServerId { get; set; }

    /// <summary>The secret to present when registering again.</summary>
    [JsonPropertyName("rendezvousSecret")]
    public string? RendezvousSecret { get; set; }

    /// <summary>The code this install is using.</summary>
    [JsonPropertyName("joinCode")]
    public string? JoinCode { get; set; }

    /// <summary>What other players see for this board while it is running. Blank leaves it unnamed.</summary>
    [JsonPropertyName("serverName")]
    public string? ServerName { get; set; }

    /// <summary>Tags for the advertised-server board. Blank advertises none.</summary>
    [JsonPropertyName("tags")]
    public string? Tags { get; set; }

    /// <summary>False while only known to the players who have been given the code.</summary>
    [JsonPropertyName("published")]
    public bool Published { get; set; }

    public static LauncherState Load(string path, string? legacyPath = null)
    {
        // A missing or unreadable file yields the defaults below.
        var state = ReadOrDefault(path);

        // First run after the settings moved: bring the old copy's values along once.
        if (!File.Exists(path) && legacyPath is not null && File.Exists(legacyPath))
        {
            state = ReadOrDefault(legacyPath);
            // Set before Save so the migrated values go to the new location, not back to the
            // legacy file.
            state._path = path;
            // The legacy file is deleted only once the new one is written, so a failed save
            // loses nothing and the next start moves it again.
            if (!state.Save())
                return state;
            try
            {
                File.Delete(legacyPath);
            }
            catch
            {
                // A stale copy is inert: nothing reads the old location once this exists.
            }
        }

        // Always set here, so a state returned from Load can always save; one built with new()
        // never writes.
        state._path = path;
        return state;
    }

    private static LauncherState ReadOrDefault(string path)
    {
        try
        {
            // No options are passed, so property names must match the JsonPropertyName spellings
            // exactly, as Save writes them.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(path)) ?? new LauncherState()
                : new LauncherState();
        }
        catch
        {
            // An unreadable file is a fresh start, not a blocked launch.
            return new LauncherState();
        }
    }

    public bool Save()
    {
        // A state that was not loaded from a path has nowhere to write and saves nothing.
        if (string.IsNullOrEmpty(_path))
        {
            return false;
        }

        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Settings are rewritten whole on each save; a crash mid-write can leave a file that
            // the next Load treats as a fresh start.
            File.WriteAllText(_path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception error)
        {
            // A player whose settings will not save needs to be able to see why.
            Console.WriteLine("  (could not save settings: " + error.Message + ")");
            return false;
        }
    }

    /// <summary>Forgets this installation's advertisements. The next start registers fresh.</summary>
    public void ClearRegistration()
    {
        // The three are cleared together: a join code without its server id and secret cannot be
        // re-registered.
        RendezvousServerId = null;
        RendezvousSecret = null;
        JoinCode = null;
    }
}
