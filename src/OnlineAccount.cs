using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NfsmwLauncher;

/// <summary>The account as the online service answers a sign-in or a refresh.</summary>
public sealed class OnlineIdentity
{
    [JsonPropertyName("gamertag")] public string Gamertag { get; set; } = "";
    [JsonPropertyName("xuid")] public string Xuid { get; set; } = "";
    [JsonPropertyName("country")] public string Country { get; set; } = "";

    /// <summary>"" when the server sends none; SetAccount then keeps the token already held.</summary>
    [JsonPropertyName("token")] public string Token { get; set; } = "";
}

/// <summary>A failed sign-in or refresh. The message is already in the launcher's language.</summary>
public sealed class OnlineLoginException : Exception
{
    /// <summary>The server rejected the stored token: the player has to sign in again.</summary>
    public bool SignedOut { get; }

    public OnlineLoginException(string message, bool signedOut = false, Exception? inner = null)
        : base(message, inner) => SignedOut = signedOut;
}

/// <summary>The online service's account calls: sign in with a name and password, or refresh a
/// stored token before a launch.</summary>
public static class OnlineAccount
{
    private const string DefaultApi = "https://" + LauncherSettings.DefaultServer + "/api/";

    /// <summary>LAUNCHER_ACCOUNT_API points the launcher at another server, such as the stand-in
    /// on this machine.</summary>
    private static string Api =>
        Environment.GetEnvironmentVariable("LAUNCHER_ACCOUNT_API") is { Length: > 0 } api ? api : DefaultApi;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Task<OnlineIdentity> SignIn(string username, string password) =>
        Send(new HttpRequestMessage(HttpMethod.Post, Api + "login")
        {
            Content = JsonContent.Create(new { username, password })
        }, refresh: false);

    public static Task<OnlineIdentity> Refresh(string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Api + "refresh");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return Send(request, refresh: true);
    }

    private static async Task<OnlineIdentity> Send(HttpRequestMessage request, bool refresh)
    {
        HttpStatusCode status;
        bool ok;
        string body;
        try
        {
            using (request)
            using (var resp = await Http.SendAsync(request).ConfigureAwait(false))
            {
                status = resp.StatusCode;
                ok = resp.IsSuccessStatusCode;
                body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // No answer at all: refused, unresolved, timed out.
            throw new OnlineLoginException(
                L.T("Could not reach the SYRELIO.Online server. Check your internet connection."), inner: ex);
        }

        if (!ok)
            // Only a refresh can sign the player out: a rejected password is just a failed sign-in.
            throw new OnlineLoginException(L.F("Sign-in failed (HTTP {0}).", (int)status),
                refresh && status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden);

        OnlineIdentity? id = null;
        try { id = JsonSerializer.Deserialize<OnlineIdentity>(body); }
        catch (JsonException) { }
        if (id is null || string.IsNullOrEmpty(id.Gamertag))
            throw new OnlineLoginException(L.T("The server sent an unexpected answer."));
        return id;
    }
}
