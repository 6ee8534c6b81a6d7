using System.Text.Json.Serialization;

namespace VelteDor.Launcher;

/// <summary>One file or database script the signed manifest lists.</summary>
public sealed class UpdateFile
{
    /// <summary>The path relative to the install (files) or the script's file name (sqlScripts).</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>SHA-256 of the content, as hex.</summary>
    [JsonPropertyName("hash")]
    public string Hash { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>The release a script first shipped in; empty when it declares none.</summary>
    [JsonPropertyName("publishedIn")]
    public string? PublishedIn { get; set; }
}
