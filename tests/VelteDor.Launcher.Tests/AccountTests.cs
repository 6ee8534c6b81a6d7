/*
 * Tests LauncherAccount against the sign-in service of the test run: missing and wrong
 * credentials, a saved sign-in picked up by a new instance, and a refresh token that works only
 * once. TokenClaims is then checked on hand-built tokens.
 */
using System.Text;

namespace VelteDor.Launcher.Tests;

public sealed class AccountTests
{
    [Fact]
    public async Task SignInIsSavedARefusalIsShownAndARefusedRefreshSignsOut()
    {
        var paths = new LauncherPaths(Support.NewFolder());
        var account = new LauncherAccount(paths);

        // A whitespace-only password counts as missing.
        Assert.Equal("Enter your account name and password.", await account.LoginAsync("host", " "));
        Assert.Equal("That account name and password do not match.", await account.LoginAsync("host", "wrong"));
        Assert.False(account.IsSignedIn);

        // The account name is trimmed before it is signed in and stored.
        Assert.Null(await account.LoginAsync(" host ", "host-pass"));
        Assert.Equal("host", account.Username);
        Assert.Equal("  [AP]", account.StatusSuffix);

        // A new instance reads the saved sign-in but holds no access token until it refreshes.
        var relaunched = new LauncherAccount(paths);
        Assert.True(relaunched.IsSignedIn);
        Assert.Null(relaunched.AccessToken);
        Assert.True(await relaunched.RefreshAsync());
        Assert.NotNull(relaunched.AccessToken);

        // The service took that refresh token back when it was redeemed.
        Assert.False(await account.RefreshAsync());
        // A refused refresh signs out and deletes the saved account.json from the data folder.
        Assert.False(account.IsSignedIn);
        Assert.False(File.Exists(Path.Combine(paths.DataDir, "account.json")));
    }

    [Fact]
    public void TokenClaimsReadTheAccessPassAndNameFromThePayload()
    {
        // Builds three dot-separated parts with the payload base64url-encoded without padding. The
        // signature part is plain text, so the readers evidently don't verify it.
        static string Token(string payload)
            => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

        Assert.True(TokenClaims.HasAccessPass(Token("{\"ap\":1}")));
        Assert.True(TokenClaims.HasAccessPass(Token("{\"ap\":\"1\"}")));
        // Only the number 1 or the string "1" counts; true or a missing claim does not.
        Assert.False(TokenClaims.HasAccessPass(Token("{\"ap\":true}")));
        Assert.False(TokenClaims.HasAccessPass(Token("{}")));
        Assert.Equal("Ünïcode name?", TokenClaims.ReadUsername(Token("{\"name\":\"Ünïcode name?\"}")));
        Assert.Null(TokenClaims.ReadUsername("not-a-token"));
    }
}
