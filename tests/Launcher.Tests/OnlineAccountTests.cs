using System.Text.Json;
using NfsmwLauncher;

public class OnlineAccountTests
{
    private static async Task<T> Against<T>(LocalServer server, Func<Task<T>> call)
    {
        Environment.SetEnvironmentVariable("LAUNCHER_ACCOUNT_API", server.Url);
        try { return await call(); }
        finally { Environment.SetEnvironmentVariable("LAUNCHER_ACCOUNT_API", null); }
    }

    [Fact]
    public async Task SignIn_gives_the_account_that_the_game_starts_with()
    {
        string? sent = null;
        using var server = new LocalServer(r =>
        {
            sent = r.HttpMethod + " " + r.Url!.AbsolutePath + " " + new StreamReader(r.InputStream).ReadToEnd();
            return (200, """{"token":"tok","gamertag":"Racer","xuid":"0009","country":"TR"}""");
        });

        var id = await Against(server, () => OnlineAccount.SignIn("racer", "pw\""));
        Assert.Equal("POST /login " + JsonSerializer.Serialize(new { username = "racer", password = "pw\"" }), sent);

        var settings = new LauncherSettings();
        settings.SetAccount(id);
        Assert.Equal(("tok", "Racer", "TR"), (settings.AccountToken, settings.AccountName, settings.AccountCountry));
        var env = settings.StartInfo(id).Environment;
        Assert.Equal(("Racer", "0009"), (env["SYRELIO_GAMERTAG"], env["SYRELIO_XUID"]));
    }

    [Fact]
    public async Task Refresh_with_a_rejected_token_signs_out()
    {
        string? auth = null;
        using var server = new LocalServer(r => { auth = r.Url!.AbsolutePath + " " + r.Headers["Authorization"]; return (401, ""); });
        var ex = await Against(server, () => Assert.ThrowsAsync<OnlineLoginException>(() => OnlineAccount.Refresh("old")));
        Assert.Equal("/refresh Bearer old", auth);
        Assert.True(ex.SignedOut);
        Assert.Equal("Sign-in failed (HTTP 401).", ex.Message);
    }

    [Theory]
    [InlineData(401, "", "Sign-in failed (HTTP 401).")]
    [InlineData(200, "<html>", "The server sent an unexpected answer.")]
    [InlineData(200, """{"token":"tok"}""", "The server sent an unexpected answer.")]
    [InlineData(0, "", "Could not reach the SYRELIO.Online server. Check your internet connection.")]
    public async Task Other_failures_keep_the_account(int status, string body, string message)
    {
        using var server = new LocalServer(_ => (status, body));
        if (status == 0) server.Dispose();
        var ex = await Against(server, () => Assert.ThrowsAsync<OnlineLoginException>(() => OnlineAccount.SignIn("racer", "pw")));
        Assert.False(ex.SignedOut);
        Assert.Equal(message, ex.Message);
    }
}
