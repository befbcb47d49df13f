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
        client.Write("WoW.exe", File.ReadAllBytes(source.Write("WoW.exe", TempFolder.Random(1000, 1))));
        source.Write("Data/a.mpq", TempFolder.Random(5000, 2));
        source.Write("Data/b.mpq", TempFolder.Random(3000, 3));
        client.Write("Data/a.mpq", TempFolder.Random(5000, 9));
        var manifest = await ManifestService.CreateManifestAsync(source.Root);

        var problems = (await ManifestService.VerifyClientAsync(client.Root, manifest.ManifestPath)).Problems;
        var result = await RepairService.RepairClientAsync(client.Root, manifest.ManifestPath, problems, source.Root);

        Assert.True(result.IsSuccess);
        Assert.Equal(2, result.RepairedFiles);
        Assert.Equal(3, (await ManifestService.VerifyClientAsync(client.Root, manifest.ManifestPath)).ValidFiles);
    }

    internal static (ClientManifest Manifest, byte[] Target) DeltaFixture(TempFolder source, TempFolder client)
    {
        var data = TempFolder.Random(4 << 20, 4);
        var target = source.Write("Data/patch-3.mpq", data);
        data[2 << 20] ^= 0xFF;
        client.Write("Data/patch-3.mpq", data);
        var map = KrakenVPlusChunkUpdateService.SerializeMap(KrakenVPlusChunkUpdateService.BuildMap(target));
        source.Write("maps/patch-3.mpq.json", map);
        var expected = File.ReadAllBytes(target);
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
        Assert.InRange(result.DownloadedBytes, 1, expected.Length / 4);
        Assert.Equal(expected, File.ReadAllBytes(Path.Combine(client.Root, "Data", "patch-3.mpq")));
    }
}
