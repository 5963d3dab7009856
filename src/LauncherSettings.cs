namespace NfsmwLauncher;

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The launcher's own settings, kept in launcher.json beside the executable. The game's own
/// settings live in data/settings.toml.
/// </summary>
public sealed class LauncherSettings
{
    public const string DefaultServer = "play.racing-lobby.example";
    public const string DefaultLobbyPort = "30960";
    public const string DefaultRelay = "play.racing-lobby.example:3671";

    /// <summary>Where the executable stands: the data a portable install carries around with it.</summary>
    public static string Dir => AppContext.BaseDirectory;
    public static string GameExe => Path.Combine(Dir, "SpeedBreaker.exe");
    public static string DataDir => Path.Combine(Dir, "data");
    public static string GameFolder => Path.Combine(DataDir, "game");
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string SettingsToml => Path.Combine(DataDir, "settings.toml");

    // Held in memory only; launcher.json carries the sealed copy (AccountTokenSealed).
    [JsonIgnore]
    public string AccountToken { get; set; } = "";

    // What launcher.json stores: the token sealed to this user on this machine.
    public string AccountTokenSealed { get => TokenSeal.Protect(AccountToken); set { var t = TokenSeal.Unprotect(value); if (t.Length > 0) AccountToken = t; } }
    public string AccountCountry { get; set; } = "";
    public bool PlayOnline { get; set; } = true;
    public bool RememberMe { get; set; } = true;

    /// <summary>Developer toggle: ask the game to trace every network packet.</summary>
    public bool DiagLog { get; set; }

    /// <summary>Launcher display language ("" until chosen: then the OS language decides).</summary>
    public string Language { get; set; } = "";

    /// <summary>The account a launch signs in with ("" when nobody is signed in).</summary>
    public string AccountName { get; set; } = "";

    public string OnlineServer { get; set; } = "";
    public string OnlineLobbyPort { get; set; } = "";
    public string OnlineRelay { get; set; } = "";

    /// <summary>Record a signed-in account.</summary>
    public void SetAccount(OnlineIdentity id)
    {
        AccountName = id.Gamertag;
        AccountCountry = id.Country;
        // A sign-in answer without a token keeps the token already held instead of clearing it.
        if (!string.IsNullOrEmpty(id.Token))
            AccountToken = id.Token;
    }

    public static string FilePath => Path.Combine(Dir, "launcher.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    // ---- persistence ---------------------------------------------------------

    public static LauncherSettings Load()
    {
        LauncherSettings? loaded = null;
        try
        {
            if (File.Exists(FilePath))
                loaded = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath));
        }
        catch { /* a broken launcher.json just means defaults */ }
        // Deserializing runs the AccountTokenSealed setter. A token that cannot be unsealed
        // (another user or machine) leaves AccountToken empty.
        // A missing file, a parse error or a JSON null all end here with defaults.
        var fresh = loaded is null;
        loaded ??= new LauncherSettings();
        // Adopt the token an earlier launcher version left in LocalAppData, only while no
        // launcher.json loads: once one is saved, a sign-out or "remember me" off stays the user's choice.
        if (fresh)
            loaded.MigrateOldLauncherLogin();
        return loaded;
    }

    public void Save()
    {
        // Without "remember me" the token is not written; it stays in memory for this session.
        var token = AccountToken;
        // AccountTokenSealed is computed from AccountToken during serialization, so blanking
        // AccountToken keeps the token out of the file. The finally restores it even when the
        // write throws, and the exception still reaches the caller.
        if (!RememberMe) AccountToken = "";
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        finally
        {
            AccountToken = token;
        }
    }

    // Earlier launcher versions kept the account in LocalAppData\SpeedBreaker. Read it once;
    // the files there are left untouched.
    private void MigrateOldLauncherLogin()
    {
        // This runs on every Load that loads no launcher.json and writes nothing itself. An adopted
        // token reaches launcher.json only with the next Save, and only with RememberMe on.
        try
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpeedBreaker");
            var tokenFile = Path.Combine(data, "syrelio-account.bin");
            if (!File.Exists(tokenFile)) return;
            var raw = TokenSeal.UnprotectRaw(File.ReadAllBytes(tokenFile));
            if (raw.Length == 0) return; // bound to another machine: leave the file alone
            AccountToken = raw;
            var info = Path.Combine(data, "syrelio-account.txt");
            if (File.Exists(info))
            {
                var parts = File.ReadAllLines(info);
                // The name is the second line and the first is not used. A shorter file keeps
                // AccountName as loaded.
                if (parts.Length >= 2) AccountName = parts[1];
            }
        }
        catch { }
    }

    // ---- launching -----------------------------------------------------------

    /// <summary>ProcessStartInfo for the game, carrying the account and the online switch.</summary>
    public ProcessStartInfo StartInfo(OnlineIdentity? online)
    {
        // The marker that makes the game keep its data beside the executable.
        try
        {
            var portable = Path.Combine(Dir, "portable.txt");
            // Only the file's existence matters, so it is written empty. A folder that cannot be
            // written to does not stop the launch.
            if (!File.Exists(portable)) File.WriteAllText(portable, "");
        }
        catch { }
        // psi.Environment is only applied when UseShellExecute is false.
        var psi = new ProcessStartInfo(GameExe)
        {
            WorkingDirectory = Dir,
            UseShellExecute = false,
        };
        // This is set in both cases. The environment starts as a copy of the launcher's own, and
        // an explicit "0" keeps an inherited value from switching online on.
        psi.Environment["SYRELIO_ONLINE"] = online != null ? "1" : "0";
        if (online != null)
        {
            psi.Environment["SYRELIO_GAMERTAG"] = online.Gamertag;
            psi.Environment["SYRELIO_XUID"] = online.Xuid;
            // The server settings are always passed, defaults included.
            psi.Environment["SYRELIO_SERVER"] = OnlineServer.Length > 0 ? OnlineServer : DefaultServer;
            psi.Environment["SYRELIO_LOBBY_PORT"] = OnlineLobbyPort.Length > 0 ? OnlineLobbyPort : DefaultLobbyPort;
            psi.Environment["SYRELIO_RELAY"] = OnlineRelay.Length > 0 ? OnlineRelay : DefaultRelay;
        }
        if (DiagLog) psi.Environment["SYRELIO_NET_TRACE"] = "1";
        return psi;
    }
}

/// <summary>
/// The logged-in account token at rest. LauncherSettings writes it into launcher.json next
/// to the install, and a token that is plain text there can be read by anything that walks that
/// folder, so the value on disk is sealed and only the launcher's handling (RAM) holds it open.
/// </summary>
internal static class TokenSeal
{
    /// <summary>
    /// Unsealing needs these same bytes. Changing this text makes every sealed token in
    /// launcher.json unreadable: Unprotect returns "" and the user has to sign in again.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SYRELIO.Online launcher token");

    /// <summary>
    /// This mirrors the native DATA_BLOB, a 32-bit byte count followed by a pointer, and the field
    /// order must stay.
    /// </summary>
    private struct Blob { public int Size; public nint Data; }

    private const int UiForbidden = 1;

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob dataIn, string desc, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob dataOut);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob dataIn, nint desc, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob dataOut);

    // The seal the earlier launcher's account file used: no entropy.
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob dataIn, nint desc, nint entropy, nint reserved, nint prompt, int flags, out Blob dataOut);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);

    /// <summary>
    /// Returns null on any failure. entropy only selects the unseal variant, since sealing always
    /// uses Entropy.
    /// </summary>
    private static byte[]? Run(byte[] input, bool protect, bool entropy)
    {
        // Both arrays stay pinned while native code reads their addresses. The outer finally frees
        // them on every path.
        var inPin = System.Runtime.InteropServices.GCHandle.Alloc(input, System.Runtime.InteropServices.GCHandleType.Pinned);
        var enPin = System.Runtime.InteropServices.GCHandle.Alloc(Entropy, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            var blob = new Blob { Size = input.Length, Data = inPin.AddrOfPinnedObject() };
            var ent = new Blob { Size = Entropy.Length, Data = enPin.AddrOfPinnedObject() };
            bool ok;
            Blob outBlob;
            if (protect)
            {
                ok = CryptProtectData(ref blob, "SYRELIO", ref ent, 0, 0, UiForbidden, out outBlob);
            }
            else if (entropy)
            {
                ok = CryptUnprotectData(ref blob, 0, ref ent, 0, 0, UiForbidden, out outBlob);
            }
            else
            {
                ok = CryptUnprotectData(ref blob, 0, 0, 0, 0, UiForbidden, out outBlob);
            }
            if (!ok || outBlob.Data == 0) return null;
            try
            {
                // The output is copied to managed memory before LocalFree releases the DPAPI
                // buffer.
                var output = new byte[outBlob.Size];
                System.Runtime.InteropServices.Marshal.Copy(outBlob.Data, output, 0, outBlob.Size);
                return output;
            }
            finally { LocalFree(outBlob.Data); }
        }
        catch { return null; }
        finally { inPin.Free(); enPin.Free(); }
    }

    public static string Protect(string token)
    {
        if (string.IsNullOrEmpty(token)) return "";
        var sealedBytes = Run(System.Text.Encoding.UTF8.GetBytes(token), protect: true, entropy: true);
        return sealedBytes == null ? "" : Convert.ToBase64String(sealedBytes);
    }

    public static string Unprotect(string sealedToken)
    {
        if (string.IsNullOrEmpty(sealedToken)) return "";
        try
        {
            // Text that is not Base64 throws here, and like a failed unseal it yields "".
            var bytes = Run(Convert.FromBase64String(sealedToken), protect: false, entropy: true);
            return bytes == null ? "" : System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }

    // What the old launcher wrote: sealed with no entropy, so only this user on this machine
    // can open it. Used once, during migration.
    public static string UnprotectRaw(byte[] blob)
    {
        var bytes = Run(blob, protect: false, entropy: false);
        return bytes == null ? "" : System.Text.Encoding.UTF8.GetString(bytes);
    }
}
