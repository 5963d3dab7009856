using NfsmwLauncher;

public class LauncherSettingsTests
{
    private static readonly OnlineIdentity Player = new() { Gamertag = "Racer", Xuid = "0009", Country = "TR", Token = "t1" };

    [Fact]
    public void StartInfo_offline_says_so_and_carries_no_account()
    {
        var psi = new LauncherSettings().StartInfo(null);
        Assert.Equal(LauncherSettings.GameExe, psi.FileName);
        Assert.False(psi.UseShellExecute);
        Assert.Equal("0", psi.Environment["SYRELIO_ONLINE"]);
        Assert.False(psi.Environment.ContainsKey("SYRELIO_GAMERTAG"));
        Assert.False(psi.Environment.ContainsKey("SYRELIO_NET_TRACE"));
        Assert.True(File.Exists(Path.Combine(LauncherSettings.Dir, "portable.txt")));
    }

    [Fact]
    public void StartInfo_online_carries_the_account_and_the_servers()
    {
        var env = new LauncherSettings().StartInfo(Player).Environment;
        Assert.Equal("1", env["SYRELIO_ONLINE"]);
        Assert.Equal("Racer", env["SYRELIO_GAMERTAG"]);
        Assert.Equal("0009", env["SYRELIO_XUID"]);
        Assert.Equal(LauncherSettings.DefaultServer, env["SYRELIO_SERVER"]);
        Assert.Equal(LauncherSettings.DefaultLobbyPort, env["SYRELIO_LOBBY_PORT"]);
        Assert.Equal(LauncherSettings.DefaultRelay, env["SYRELIO_RELAY"]);

        var own = new LauncherSettings { OnlineServer = "127.0.0.1", OnlineLobbyPort = "1", OnlineRelay = "127.0.0.1:2", DiagLog = true };
        env = own.StartInfo(Player).Environment;
        Assert.Equal("127.0.0.1", env["SYRELIO_SERVER"]);
        Assert.Equal("1", env["SYRELIO_LOBBY_PORT"]);
        Assert.Equal("127.0.0.1:2", env["SYRELIO_RELAY"]);
        Assert.Equal("1", env["SYRELIO_NET_TRACE"]);
    }

    [Fact]
    public void SetAccount_keeps_the_held_token_when_the_answer_has_none()
    {
        var s = new LauncherSettings();
        s.SetAccount(Player);
        s.SetAccount(new OnlineIdentity { Gamertag = "Renamed", Country = "DE" });
        Assert.Equal("t1", s.AccountToken);
        Assert.Equal("Renamed", s.AccountName);
        Assert.Equal("DE", s.AccountCountry);
    }

    [Fact]
    public void Save_then_Load_keeps_the_settings()
    {
        try
        {
            new LauncherSettings { Language = "tr", PlayOnline = false, DiagLog = true, AccountName = "Racer", OnlineServer = "127.0.0.1" }.Save();
            var s = LauncherSettings.Load();
            Assert.Equal(("tr", false, true, "Racer", "127.0.0.1"), (s.Language, s.PlayOnline, s.DiagLog, s.AccountName, s.OnlineServer));
        }
        finally { File.Delete(LauncherSettings.FilePath); }
    }
}
