/*
 * Runs the network paths of repair, install, news and realm status against a local HTTP server
 * started for each test, so every case goes through real requests, ranges and headers. Repair
 * tests give a manifest, a problem list and a base URL; install tests serve zip archives built by
 * Zip; news and status tests serve JSON. Recorder collects progress reports so a test can check
 * what a long job reported.
 */
using System.IO.Compression;
using FennoTo.Models;
using FennoTo.Services;

namespace FennoTo.Tests;

public class HttpJobTests
{
    /// <summary>
    /// Report may be called from more than one thread, so each add is taken under a lock on the
    /// list.
    /// </summary>
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Reports { get; } = [];
        public void Report(T value) { lock (Reports) Reports.Add(value); }
    }

    [Fact]
    public async Task RepairOverHttpDownloadsWholeFiles()
    {
        await using var server = await StandIn.StartAsync();
        using var client = new TempFolder();
        // The path has a space and a '#', which must be escaped in the request URL to reach the
        // right file.
        var data = server.Files.Write("client/Data/ru RU/a#b.mpq", TempFolder.Random(70000, 1));
        var manifest = new ClientManifest { Files = [new ManifestFile { Path = "Data/ru RU/a#b.mpq", Size = 70000, Sha256 = TempFolder.Sha256(File.ReadAllBytes(data)) }] };

        var result = await RepairService.RepairClientAsync(client.Root, manifest, [new VerificationProblem { Path = "Data/ru RU/a#b.mpq" }], server.Url + "/client");

        Assert.True(result.IsSuccess);
        // No partial copy exists, so all 70000 bytes are counted as downloaded.
        Assert.Equal(70000, result.DownloadedBytes);
        Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(Path.Combine(client.Root, "Data", "ru RU", "a#b.mpq")));
    }

    [Fact]
    public async Task VanillaPlusRepairResumesPartialFileAndDropsChunkCache()
    {
        await using var server = await StandIn.StartAsync();
        using var client = new TempFolder();
        var data = TempFolder.Random(300000, 2);
        server.Files.Write("updates/vanillaplus/Data/patch-4.mpq", data);
        var hash = TempFolder.Sha256(data);
        var destination = Path.Combine(client.Root, "Data", "patch-4.mpq");
        // A partial download of the first 100000 bytes sits at the path PartialPath derives from
        // the destination and the hash.
        client.Write(ResumableDownloadService.PartialPath(destination, hash), data[..100000]);
        // An old chunk cache for the same hash, which a successful repair must remove.
        var cache = client.Write($"Data/patch-4.mpq.kraken-chunks-{hash}/{new string('a', 64)}.chunk", [1, 2, 3]);
        var manifest = new ClientManifest { Files = [new ManifestFile { Path = "Data/patch-4.mpq", Size = data.Length, Sha256 = hash }] };

        var result = await RepairService.RepairClientAsync(client.Root, manifest, [new VerificationProblem { Path = "Data/patch-4.mpq" }], server.Url + "/updates/vanillaplus/");

        Assert.True(result.IsSuccess);
        // Only the remaining 200000 of the 300000 bytes are fetched, which shows that the download
        // resumed.
        Assert.Equal(200000, result.DownloadedBytes);
        Assert.Equal(data, File.ReadAllBytes(destination));
        // After success both the chunk cache folder and the partial file are gone.
        Assert.False(Directory.Exists(Path.GetDirectoryName(cache)));
        Assert.False(File.Exists(ResumableDownloadService.PartialPath(destination, hash)));
    }

    [Fact]
    public async Task DeltaRepairOverHttpFetchesMapAndRanges()
    {
        await using var server = await StandIn.StartAsync();
        using var client = new TempFolder();
        // The fixture from RepairTests, served over HTTP here instead of from a folder.
        var (manifest, expected) = RepairTests.DeltaFixture(server.Files, client);

        var result = await RepairService.RepairClientAsync(client.Root, manifest, [new VerificationProblem { Path = "Data/patch-3.mpq" }], server.Url);

        Assert.True(result.IsSuccess);
        // One flipped byte touches one chunk, so the map plus the changed ranges must stay under a
        // quarter of the file.
        Assert.InRange(result.DownloadedBytes, 1, expected.Length / 4);
        Assert.Equal(expected, File.ReadAllBytes(Path.Combine(client.Root, "Data", "patch-3.mpq")));
    }

    /// <summary>
    /// Entries are stored without compression, so each entry takes its full size inside the
    /// archive.
    /// </summary>
    internal static byte[] Zip(params (string Name, int Size)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, size) in entries)
                using (var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open()) entry.Write(TempFolder.Random(size, size));
        }
        return memory.ToArray();
    }

    /// <summary>
    /// The game files sit under Game/, so the installer has to find the client one level below the
    /// install root.
    /// </summary>
    private static byte[] ClientArchive() => Zip(("Game/WoW.exe", 4000), ("Game/Data/base.mpq", 400000));

    [Fact]
    public async Task InstallFromArchiveUrlChecksChecksumAndFindsGameFolder()
    {
        await using var server = await StandIn.StartAsync();
        using var install = new TempFolder();
        var archive = ClientArchive();
        server.Files.Write("client.zip", archive);

        var game = await ClientInstallerService.DownloadAndInstallAsync(server.Url + "/client.zip", install.Root, expectedSha256: TempFolder.Sha256(archive));

        Assert.Equal(Path.Combine(install.Root, "Game"), game);
        Assert.True(File.Exists(Path.Combine(game!, "Data", "base.mpq")));
        // No loose files stay in the install root, so the downloaded archive does not remain
        // there.
        Assert.Empty(Directory.GetFiles(install.Root));
    }

    [Fact]
    public async Task InstallResumesPartialArchiveWithSameStrongETag()
    {
        await using var server = await StandIn.StartAsync();
        using var install = new TempFolder();
        var archive = ClientArchive();
        server.Files.Write("client.zip", archive);
        var url = server.Url + "/client.zip";
        using var head = await new HttpClient().SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
        // The partial file is named from the first 16 hex characters of the URL's SHA-256; its
        // identity file holds URL, ETag and full length on three lines, matching the server's HEAD
        // reply.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)))[..16];
        var partial = install.Write(".DorroFen." + key + ".download.zip", archive[..150000]);
        File.WriteAllText(partial + ".identity", $"{url}\n{head.Headers.ETag}\n{archive.Length}");
        var progress = new Recorder<ClientInstallProgress>();

        var game = await ClientInstallerService.DownloadAndInstallAsync(url, install.Root, progress);

        Assert.True(File.Exists(Path.Combine(game!, "WoW.exe")));
        // The first download report already stands at 150000, so the bytes on disk were kept, not
        // fetched again.
        Assert.Equal(150000, progress.Reports.First(report => report.Status == "Скачивание клиента...").Current);
    }

    [Fact]
    public async Task NewsAreReadSortedAndGetImageLinks()
    {
        await using var server = await StandIn.StartAsync();
        // Three entries: an older one with padded title, CRLF content and a relative image, a
        // newer one with no image, and one with a blank title.
        server.Files.Write("news.json", System.Text.Encoding.UTF8.GetBytes("""
            [{"date":"2026-11-01","title":" Old ","content":"a\r\nb","image":"images/old.png"},
             {"date":"2026-12-01","title":"New","content":"c"},
             {"date":"2026-12-05","title":" ","content":"dropped"}]
            """));

        var news = await NewsService.GetLatestNewsAsync(server.Url + "/news.json");

        // The newest comes first, the blank-title entry is dropped, and " Old " is trimmed.
        Assert.Equal(["New", "Old"], news.Select(item => item.Title));
        // CRLF line endings become LF.
        Assert.Equal("a\nb", news[1].Content);
        // The relative image path is resolved against a fixed site base, and an entry with no
        // image gets the default forest picture.
        Assert.Equal("https://news-site.example/images/old.png", news[1].ImageUrl);
        Assert.Equal("https://news-site.example/images/forest.png", news[0].ImageUrl);
    }

    [Fact]
    public async Task RealmStatusReportsOnlineStateAndRefusesUnknownRealm()
    {
        // The server reports classic as online and eclipse as offline.
        await using var server = await StandIn.StartAsync(new() { ["classic"] = true, ["eclipse"] = false });

        var classic = await RealmStatusService.GetStatusAsync(server.Url + "/status", "classic");
        var eclipse = await RealmStatusService.GetStatusAsync(server.Url + "/status", "eclipse");

        Assert.True(classic.Online);
        Assert.Equal("classic", classic.Realm);
        Assert.False(eclipse.Online);
        // A realm missing from the server's reply raises InvalidDataException whose message names
        // it.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => RealmStatusService.GetStatusAsync(server.Url + "/status", "tbc"));
        Assert.Contains("tbc", error.Message);
    }
}
