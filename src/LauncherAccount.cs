using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace VelteDor.Launcher;

/// <summary>
/// The player's account as far as the launcher is concerned: a sign-in against the
/// account service, and the tokens it hands back. Nothing here touches the database.
/// </summary>
public sealed class LauncherAccount
{
    // The account service's origin.
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("ZEROG_ACCOUNTS_URL") ?? "https://accounts.example";

    /// <summary>
    /// Case-insensitive reading lets the service's camelCase fields fill the PascalCase properties;
    /// null fields are left out of what is written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _stateFile;

    // One client for the launcher's whole life.
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public LauncherAccount(LauncherPaths paths)
    {
        // The account file sits under the data folder, next to the database data, not beside the
        // launcher's own settings.
        _stateFile = Path.Combine(paths.DataDir, "account.json");
        // A stored account restores the user name, refresh token and pass flag only; the access
        // token stays null until a refresh succeeds.
        Load();
    }

    public string? Username { get; private set; }

    public bool HasAccessPass { get; private set; }

    /// <summary>
    /// Signed in means holding a refresh token, not a current access token.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrWhiteSpace(RefreshToken);

    /// <summary>Short-lived JWT. May be null until a sign-in or <see cref="RefreshAsync"/> succeeds.</summary>
    public string? AccessToken { get; private set; }

    /// <summary>Long-lived credential redeemed for access. Null while signed out.</summary>
    public string? RefreshToken { get; private set; }

    /// <summary>
    /// A tag for server titles when the account holds an access pass. Empty otherwise.
    /// </summary>
    public string StatusSuffix => HasAccessPass ? "  [AP]" : string.Empty;

    /// <summary>Exchanges the account name and password for a refresh token.</summary>
    public async Task<string?> LoginAsync(string username, string password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return "Enter your account name and password.";
        }

        try
        {
            // The trimmed name is sent and later stored; the password goes exactly as typed.
            using var response = await PostJsonAsync("/api/login", new { username = username.Trim(), password });
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The service's own "error" text is preferred; the status code is the fallback
                // when the body has none.
                return ReadError(body) ?? $"The account service refused the sign-in (HTTP {(int)response.StatusCode}).";
            }

            var result = JsonSerializer.Deserialize<AuthResult>(body, Json);
            // A reply without an access token is treated as unreadable even when the status was a
            // success.
            if (result?.Token is null)
            {
                return "The account service replied with something this launcher could not read.";
            }

            // Only a successful sign-in is saved, so a failed attempt leaves any earlier account
            // untouched.
            Adopt(username.Trim(), result);
            Save();
            return null;
        }
        catch (Exception error)
        {
            // Every exception, including the client's 20-second timeout, ends here as a message
            // rather than a throw.
            return "Could not reach the account service (" + error.GetBaseException().Message +
                   "). Your server still runs without signing in.";
        }
    }

    /// <summary>
    /// Swaps the long-lived refresh token for a fresh access token. Returns false on any
    /// failure; a token the service refuses signs the account out.
    /// </summary>
    public async Task<bool> RefreshAsync()
    {
        if (string.IsNullOrWhiteSpace(RefreshToken))
        {
            return false;
        }

        try
        {
            using var response = await PostJsonAsync("/api/refresh", new { refresh = RefreshToken });
            if (!response.IsSuccessStatusCode)
            {
                // The token was refused, not the network: forget it.
                if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized)
                {
                    SignOut();
                }

                return false;
            }

            var result = JsonSerializer.Deserialize<AuthResult>(
                await response.Content.ReadAsStringAsync(), Json);
            if (result?.Token is null)
            {
                return false;
            }

            // The current name is passed as the fallback in case the new token carries no name
            // claim.
            Adopt(Username, result);
            Save();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Forgets the account locally.</summary>
    public void SignOut()
    {
        Username = null;
        HasAccessPass = false;
        AccessToken = null;
        RefreshToken = null;
        try
        {
            if (File.Exists(_stateFile))
            {
                File.Delete(_stateFile);
            }
        }
        catch
        {
            // Forgetting it in memory is still the useful part of signing out.
        }
    }

    private Task<HttpResponseMessage> PostJsonAsync(string path, object payload)
    {
        var content = new StringContent(JsonSerializer.Serialize(payload, Json), Encoding.UTF8, "application/json");
        return _http.PostAsync(BaseUrl + path, content);
    }

    private void Adopt(string? username, AuthResult result)
    {
        AccessToken = result.Token;
        // A reply without a new refresh token keeps the old one, so a refresh never signs the
        // account out by omission.
        RefreshToken = result.RefreshToken ?? RefreshToken;
        // Read from the token itself rather than asking the site again.
        HasAccessPass = TokenClaims.HasAccessPass(result.Token!);
        // The token's name claim wins over the typed name.
        Username = TokenClaims.ReadUsername(result.Token!) ?? username;
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_stateFile))
            {
                return;
            }

            var stored = JsonSerializer.Deserialize<StoredAccount>(File.ReadAllText(_stateFile), Json);
            if (stored is null)
            {
                return;
            }

            Username = stored.Username;
            RefreshToken = stored.RefreshToken;
            HasAccessPass = stored.HasAccessPass;
        }
        catch
        {
            // An unreadable file is signed-out state, not a launcher crash.
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(new StoredAccount
            {
                Username = Username,
                RefreshToken = RefreshToken,
                HasAccessPass = HasAccessPass,
            }, Json));
        }
        catch
        {
            // An account that cannot be saved still works for this session.
        }
    }

    private static string? ReadError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out var error)
                ? error.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The access token is deliberately not part of the stored shape.
    /// </summary>
    private sealed class StoredAccount
    {
        public string? Username { get; set; }

        public string? RefreshToken { get; set; }

        public bool HasAccessPass { get; set; }
    }

    private sealed class AuthResult
    {
        public string? Token { get; set; }

        public string? RefreshToken { get; set; }
    }
}

/// <summary>
/// Reads a JWT's payload without verifying its signature.
/// </summary>
internal static class TokenClaims
{
    public static bool HasAccessPass(string token)
    {
        // Comparing the text form makes 1 and "1" both count; true, 1.0 or a missing claim do not.
        return ReadPayload(token) is { } payload
            && payload.TryGetProperty("ap", out var value)
            // The value may arrive as a number or as a string. Accept both.
            && value.ToString() == "1";
    }

    public static string? ReadUsername(string token)
    {
        return ReadPayload(token) is { } payload
               && payload.TryGetProperty("name", out var value)
            ? value.GetString()
            : null;
    }

    private static JsonElement? ReadPayload(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        try
        {
            var parts = token.Split('.');
            // A JWT is header.payload.signature; only the middle part is read, and the signature
            // is never checked.
            if (parts.Length < 2)
            {
                return null;
            }

            var bytes = FromBase64Url(parts[1]);
            using var document = JsonDocument.Parse(bytes);
            // The clone outlives the disposed document; returning the root element itself would
            // not.
            return document.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    private static byte[] FromBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding: a 22-character segment gets "==" to reach 24. A remainder of 1
        // is never valid and makes decoding throw, which the caller turns into null.
        switch (padded.Length % 4)
        {
            case 2:
                padded += "==";
                break;
            case 3:
                padded += "=";
                break;
        }

        return Convert.FromBase64String(padded);
    }
}
