using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NfsmwLauncher;

/// <summary>version.json of the server. Notes are looked up in the user's language.</summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";

    /// <summary>{"en":"…","hu":"…"}. A missing language falls back to English, then to "".</summary>
    [JsonPropertyName("notes")] public Dictionary<string, string>? Notes { get; set; }

    /// <summary>
    /// Tries the requested language, then "en", and returns "" when Notes is null or has neither.
    /// </summary>
    public string NotesFor(string lang) =>
        Notes?.TryGetValue(lang, out var s) == true ? s
            : Notes?.TryGetValue("en", out s) == true ? s : "";

    /// <summary>Sanity check right at the source. Installable only if it is an https zip download
    /// and has a checksum — the checksum is compared again after every download.</summary>
    public bool CanInstall =>
        Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
        Url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
        Sha256.Length == 64;
}

/// <summary>The launcher replaces itself: it downloads the zip, after a SHA-256 check
/// it swaps itself out for the new files and starts again. The current process cannot
/// overwrite its own .exe (the OS keeps it locked), so we cannot do this in-process:
/// we extract to a temp folder and a PowerShell script performs the swap after this
/// process has exited.</summary>
public static class Updater
{
    private const string VersionUrl = "https://updates.example/downloads/nfsmw/version.json";

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("SYRELIO-Launcher/" + CurrentText);
        return c;
    }

    /// <summary>The server versions are MAJOR.MINOR.PATCH, so we only compare the first
    /// three components.</summary>
    public static Version Current =>
        Normalize(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0));

    public static string CurrentText => Current.ToString(3);

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>null: no update (or offline) — the launcher starts as usual.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            // The short 8-second limit applies to this check only; the download relies on the
            // client's 10-minute timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // Our own version in the cache-buster: a proxy in front of the site may cache
            // version.json for a while.
            var url = Environment.GetEnvironmentVariable("LAUNCHER_UPDATE_URL") is { Length: > 0 } u ? u : VersionUrl;
            var json = await Http.GetStringAsync(url + "?v=" + CurrentText, cts.Token)
                                 .ConfigureAwait(false);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json);
            if (info is null || !Version.TryParse(info.Version, out var remote)) return null;
            // Only a strictly newer server version counts; an equal or older one means no update.
            return Normalize(remote) > Current ? info : null;
        }
        catch
        {
            return null;      // offline / no update server → silent skip
        }
    }

    /// <summary>Downloads, verifies and extracts. Returns the directory containing the new files:
    /// <see cref="LauncherExe"/> in it plus all other content. A single top folder of the zip
    /// is peeled away.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress)
    {
        var work = Path.Combine(Path.GetTempPath(), "syrelio-launcher-update");
        // A leftover folder from an earlier attempt is removed first, because ExtractToDirectory
        // throws when a target file already exists.
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Directory.CreateDirectory(work);

        var zip = Path.Combine(work, "update.zip");
        // Headers-only completion lets the body be streamed in chunks, which the progress
        // reporting needs.
        using (var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead)
                                    .ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            // A missing Content-Length is taken as 0, meaning "size unknown".
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var dst = File.Create(zip);
            var buf = new byte[64 * 1024];
            long done = 0;
            int last = -1;
            int n;
            while ((n = await src.ReadAsync(buf).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                done += n;
                // Percent of the declared length, e.g. 32768 of 65536 bytes gives 50; without a
                // Content-Length it stays 0.
                var pct = total > 0 ? (int)(done * 100 / total) : 0;
                // Reports only when the percent changes, so at most 101 reports however many
                // chunks arrive.
                if (pct != last) { progress.Report(pct); last = pct; }
            }
        }

        using (var fs = File.OpenRead(zip))
        {
            // ToHexString yields uppercase hex, hence the case-insensitive comparison.
            var hash = Convert.ToHexString(SHA256.HashData(fs));
            if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(L.T("The downloaded file is damaged (checksum mismatch). Try again later."));
        }

        var extracted = Path.Combine(work, "files");
        ZipFile.ExtractToDirectory(zip, extracted);
        var subdirs = Directory.GetDirectories(extracted);
        // A zip holding only one folder, e.g. "Launcher-1.2.0/…", is treated as if its content sat
        // at the root.
        if (Directory.GetFiles(extracted).Length == 0 && subdirs.Length == 1)
            extracted = subdirs[0];

        // The new exe must be there.
        if (!File.Exists(Path.Combine(extracted, Path.GetFileName(LauncherExe))))
            throw new InvalidDataException("update.zip: " + Path.GetFileName(LauncherExe) + " missing");

        return extracted;
    }

    /// <summary>Path of the running launcher exe; the new one is expected under the same file name.</summary>
    private static string LauncherExe =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "NFSMW Launcher.exe");

    /// <summary>The script waits for this process to exit, briefly retries the file copy
    /// (antivirus scan), then starts the new launcher. launcher.json and the data/cache
    /// folders are not copied — the user keeps their own settings.</summary>
    public static void InstallAndRestart(string files)
    {
        // Single-quoted in the PowerShell script: only the ' may cause trouble in the paths.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";

        var dir = AppContext.BaseDirectory.TrimEnd('\\');
        var script = Path.Combine(Path.GetTempPath(), "syrelio-launcher-update", "install.ps1");
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine("$src = " + Q(files));
        sb.AppendLine("$dst = " + Q(dir));
        sb.AppendLine("$exe = " + Q(LauncherExe));
        sb.AppendLine("$log = Join-Path $dst 'update.log'");
        // Gives this process up to 60 seconds to exit; errors are ignored because it may already
        // be gone.
        sb.AppendLine("try { Wait-Process -Id " + Environment.ProcessId +
                      " -Timeout 60 -ErrorAction SilentlyContinue } catch { }");
        sb.AppendLine("Start-Sleep -Milliseconds 500");
        sb.AppendLine("try {");
        sb.AppendLine("  foreach ($f in Get-ChildItem -LiteralPath $src -Recurse -File) {");
        // Path relative to $src, e.g. "C:\T\files\data\a.bin" becomes "data\a.bin", which the next
        // line then skips.
        sb.AppendLine("    $rel = $f.FullName.Substring($src.Length).TrimStart('\\')");
        sb.AppendLine("    if ($rel -ieq 'launcher.json' -or $rel -like 'data\\*' -or $rel -like 'cache\\*') { continue }");
        sb.AppendLine("    $to = Join-Path $dst $rel");
        sb.AppendLine("    New-Item -ItemType Directory -Force -Path (Split-Path $to) | Out-Null");
        // Up to 21 attempts 500 ms apart, about 10 seconds, before the error ends the whole copy.
        sb.AppendLine("    for ($i = 0; ; $i++) {");
        sb.AppendLine("      try { Copy-Item -LiteralPath $f.FullName -Destination $to -Force; break }");
        sb.AppendLine("      catch { if ($i -ge 20) { throw }; Start-Sleep -Milliseconds 500 }");
        sb.AppendLine("    }");
        sb.AppendLine("  }");
        sb.AppendLine("  \"$(Get-Date -Format s) updated from $src\" | Out-File -Append $log");
        sb.AppendLine("} catch {");
        sb.AppendLine("  \"$(Get-Date -Format s) update failed: $_\" | Out-File -Append $log");
        sb.AppendLine("}");
        // Runs after both branches, so the launcher is started again even when the copy failed.
        sb.AppendLine("Start-Process -FilePath $exe -WorkingDirectory $dst");
        File.WriteAllText(script, sb.ToString(), new UTF8Encoding(true));     // UTF-8 BOM: PowerShell reads the script as ANSI otherwise

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
                             "-File", script },
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }
}
