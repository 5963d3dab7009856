using System.IO.Compression;
using System.Security.Cryptography;
using NfsmwLauncher;

public class UpdaterTests
{
    [Fact]
    public async Task CheckAsync_offers_only_a_newer_version()
    {
        var served = "1.0.1";
        string? query = null;
        using var server = new LocalServer(r =>
        {
            query = r.Url!.PathAndQuery;
            return (200, $$$"""{"version":"{{{served}}}","url":"https://h/l.zip","notes":{"en":"Fixes"}}""");
        });
        Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_URL", server.Url + "version.json");
        try
        {
            var info = await Updater.CheckAsync();
            Assert.Equal("/version.json?v=1.0.0", query);
            Assert.Equal("1.0.1", info?.Version);
            Assert.Equal("Fixes", info!.NotesFor("tr"));
            Assert.False(info.CanInstall);

            served = "1.0.0";
            Assert.Null(await Updater.CheckAsync());
        }
        finally { Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_URL", null); }
    }

    private static byte[] Zip(string entry)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("new launcher");
        return ms.ToArray();
    }

    [Fact]
    public async Task DownloadAsync_checks_the_sum_and_peels_the_top_folder()
    {
        var exe = Path.GetFileName(Environment.ProcessPath!);
        var zip = Zip("Launcher-1.2.0/" + exe);
        using var server = new LocalServer(_ => (200, zip));
        var info = new UpdateInfo { Version = "1.2.0", Url = server.Url + "l.zip", Sha256 = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant() };
        var reported = new List<int>();

        var dir = await Updater.DownloadAsync(info, new SyncProgress(reported.Add));
        Assert.Equal("Launcher-1.2.0", Path.GetFileName(dir));
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(dir, exe)));
        Assert.Equal(100, reported[^1]);

        info.Sha256 = new string('0', 64);
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info, new SyncProgress(_ => { })));
        Assert.Equal("The downloaded file is damaged (checksum mismatch). Try again later.", ex.Message);
    }

    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
