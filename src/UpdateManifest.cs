using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace VelteDor.Launcher;

/// <summary>
/// The signed description of what the published build is made of, relative to the
/// update channel's <c>files/</c> folder.
/// </summary>
/// <remarks>
/// Signing turns a tampered or corrupted download into a loud refusal instead of a
/// silent change to the install.
/// </remarks>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<UpdateFile> Files { get; set; } = new();

    [JsonPropertyName("sqlScripts")]
    public List<UpdateFile> SqlScripts { get; set; } = new();

    public static UpdateManifest? Parse(byte[] json)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when <paramref name="manifestBytes"/> carry a valid RSA-SHA256 signature from
    /// the key this install holds.
    /// </summary>
    public static bool VerifySignature(byte[] manifestBytes, string signatureBase64, string publicKeyPem, out string error)
    {
        error = string.Empty;
        byte[] signature;

        try
        {
            // The signature file is base64 text. Surrounding whitespace, such as a trailing
            // newline, is trimmed before decoding.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch
        {
            error = "The update signature was not readable.";
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);

            // This is PKCS#1 v1.5 with SHA-256, so the signer must use the same padding and hash
            // or every manifest is refused.
            if (rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return true;

            error = "The update did not come from the 0G Nova Adventure update service, so it was ignored.";
            return false;
        }
        catch (Exception ex)
        {
            error = "The update signature could not be checked: " + ex.Message;
            return false;
        }
    }

    public static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        // The file is opened with sharing allowed, so the running launcher or a file held open
        // elsewhere can still be hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Hashes are lowercase hex, and the callers also compare them case-insensitively.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
}
