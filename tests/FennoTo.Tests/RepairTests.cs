/*
 * Exercises RepairService.RepairClientAsync with a local folder as the source: full copies, delta
 * repair from a chunk map, refusals before any file is touched, keeping installed files when the
 * source copy is wrong, and a whole-file copy when the plan needs it. DeltaFixture is shared with
 * the HTTP tests. Tests check counts on the result and the bytes on disk afterwards.
 */
using FennoTo.Models;
using FennoTo.Services;

namespace FennoTo.Tests;

public class RepairTests
{
    [Fact]
    public async Task LocalFolderRestoresMissingAndDamagedFiles()
    {
        using var source = new TempFolder();
        using var client = new TempFolder();
        // WoW.exe matches, a.mpq is damaged and b.mpq is missing in the client, so two files need
        // repair.
        client.Write("WoW.exe", File.ReadAllBytes(source.Write("WoW.exe", TempFolder.Random(1000, 1))));
        source.Write("Data/a.mpq", TempFolder.Random(5000, 2));
        source.Write("Data/b.mpq", TempFolder.Random(3000, 3));
        client.Write("Data/a.mpq", TempFolder.Random(5000, 9));
        var manifest = await ManifestService.CreateManifestAsync(source.Root);

        var problems = (await ManifestService.VerifyClientAsync(client.Root, manifest.ManifestPath)).Problems;
        var result = await RepairService.RepairClientAsync(client.Root, manifest.ManifestPath, problems, source.Root);

        Assert.True(result.IsSuccess);
        Assert.Equal(2, result.RepairedFiles);
        // After repair all three files check as valid.
        Assert.Equal(3, (await ManifestService.VerifyClientAsync(client.Root, manifest.ManifestPath)).ValidFiles);

        client.Write("Data/a.mpq", TempFolder.Random(5000, 9));
        using var cancel = new CancellationTokenSource();
        // a.mpq is damaged again, and the run is cancelled as soon as downloaded bytes are
        // reported.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RepairService.RepairClientAsync(client.Root, manifest.ManifestPath, problems, source.Root, new CancelOnCopy(cancel), cancel.Token));
        // The cancelled run must leave no .download temp files.
        Assert.Empty(Directory.GetFiles(client.Root, "*.download", SearchOption.AllDirectories));
    }

    private sealed class CancelOnCopy(CancellationTokenSource cancel) : IProgress<RepairProgress>
    {
        /// <summary>
        /// Cancels on the first report with downloaded bytes, so the copy is stopped partway.
        /// </summary>
        public void Report(RepairProgress value) { if (value.NetworkDownloadedBytes > 0) cancel.Cancel(); }
    }

    internal static (ClientManifest Manifest, byte[] Target) DeltaFixture(TempFolder source, TempFolder client)
    {
        // 4 MiB target; the client copy differs only at the 2 MiB byte.
        var data = TempFolder.Random(4 << 20, 4);
        var target = source.Write("Data/patch-3.mpq", data);
        // XOR with 0xFF always changes the byte.
        data[2 << 20] ^= 0xFF;
        client.Write("Data/patch-3.mpq", data);
        var map = KrakenVPlusChunkUpdateService.SerializeMap(KrakenVPlusChunkUpdateService.BuildMap(target));
        source.Write("maps/patch-3.mpq.json", map);
        var expected = File.ReadAllBytes(target);
        // The manifest entry points at the map with its exact size and hash.
        var file = new ManifestFile { Path = "Data/patch-3.mpq", Size = expected.Length, Sha256 = TempFolder.Sha256(expected), ChunkMap = new ChunkMapReference { Path = "maps/patch-3.mpq.json", Size = map.Length, Sha256 = TempFolder.Sha256(map) } };
        return (new ClientManifest { Files = [file] }, expected);
    }

    [Fact]
    public async Task DeltaFromLocalFolderReusesUnchangedChunks()
    {
        using var source = new TempFolder();
        using var client = new TempFolder();
        var (manifest, expected) = DeltaFixture(source, client);

        var result = await RepairService.RepairClientAsync(client.Root, manifest, [new VerificationProblem { Path = "Data/patch-3.mpq" }], source.Root);

        Assert.True(result.IsSuccess);
        // One changed byte means at most a quarter of the file is fetched.
        Assert.InRange(result.DownloadedBytes, 1, expected.Length / 4);
        Assert.Equal(expected, File.ReadAllBytes(Path.Combine(client.Root, "Data", "patch-3.mpq")));
    }

    [Fact]
    public async Task RefusesMissingSourceAndUnknownPathsBeforeTouchingFiles()
    {
        using var client = new TempFolder();
        var installed = client.Write("Data/a.mpq", [1, 2, 3]);
        var manifest = new ClientManifest { Files = [new ManifestFile { Path = "Data/a.mpq", Size = 5, Sha256 = new string('0', 64) }] };

        // A blank source gives InvalidOperationException and an unknown path gives
        // InvalidDataException, both before the installed file is changed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RepairService.RepairClientAsync(client.Root, manifest, [new VerificationProblem { Path = "Data/a.mpq" }], " "));
        await Assert.ThrowsAsync<InvalidDataException>(() => RepairService.RepairClientAsync(client.Root, manifest, [new VerificationProblem { Path = "Data/a.mpq" }, new VerificationProblem { Path = "Data/other.mpq" }], client.Root));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(installed));
    }

    [Fact]
    public async Task SkipsValidFilesAndKeepsInstalledFileWhenSourceCopyIsWrong()
    {
        using var source = new TempFolder();
        using var client = new TempFolder();
        var good = TempFolder.Random(100, 1);
        client.Write("Data/valid.mpq", good);
        var installed = client.Write("Data/a.mpq", [1, 2, 3]);
        source.Write("Data/a.mpq", TempFolder.Random(100, 2));
        source.Write("Data/b.mpq", good[..50]);
        var files = new[] { "Data/valid.mpq", "Data/a.mpq", "Data/b.mpq" };
        // Every entry expects the 100 good bytes; the source's a.mpq has other content and its
        // b.mpq is short.
        var manifest = new ClientManifest { Files = files.Select(path => new ManifestFile { Path = path, Size = 100, Sha256 = TempFolder.Sha256(good) }).ToList() };

        var result = await RepairService.RepairClientAsync(client.Root, manifest, files.Select(path => new VerificationProblem { Path = path }).ToList(), source.Root);

        // valid.mpq already matches and is not requested, and neither of the other two can be
        // repaired from the wrong source copies.
        Assert.Equal((2, 0, 2), (result.RequestedFiles, result.RepairedFiles, result.FailedFiles));
        Assert.Equal(["Data/a.mpq", "Data/b.mpq"], result.Problems.Select(problem => problem.Path));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(installed));
        // Only the two original files remain, so no temp file was left behind.
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(installed)!).Length);
    }

    [Fact]
    public async Task LargeArchiveStaysWhenDeltaFailsAndIsReplacedWhenThePlanNeedsTheWholeFile()
    {
        using var source = new TempFolder();
        using var client = new TempFolder();
        var (manifest, expected) = DeltaFixture(source, client);
        var path = Path.Combine(client.Root, "Data", "patch-3.mpq");
        var installed = File.ReadAllBytes(path);
        var file = manifest.Files[0];
        // Same map path and size but a wrong hash, so the delta fails and the installed file must
        // stay as it was.
        var wrongMap = new ChunkMapReference { Path = file.ChunkMap!.Path, Size = file.ChunkMap.Size, Sha256 = new string('0', 64) };
        var broken = new ClientManifest { Files = [new ManifestFile { Path = file.Path, Size = file.Size, Sha256 = file.Sha256, ChunkMap = wrongMap }] };

        var failed = await RepairService.RepairClientAsync(client.Root, broken, [new VerificationProblem { Path = file.Path }], source.Root);

        Assert.Equal(1, failed.FailedFiles);
        Assert.Equal(installed, File.ReadAllBytes(path));

        // Random client content leaves no chunk to reuse.
        client.Write("Data/patch-3.mpq", TempFolder.Random(expected.Length, 7));
        var replaced = await RepairService.RepairClientAsync(client.Root, manifest, [new VerificationProblem { Path = file.Path }], source.Root);

        Assert.True(replaced.IsSuccess);
        // The map plus the whole file are downloaded.
        Assert.Equal(expected.Length + file.ChunkMap.Size, replaced.DownloadedBytes);
        Assert.Equal(expected, File.ReadAllBytes(path));
    }
}
