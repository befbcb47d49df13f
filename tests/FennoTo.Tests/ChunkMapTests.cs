/*
 * Tests the chunk-map side of KrakenVPlusChunkUpdateService: building a map from a file,
 * serializing it, resolving where a map may sit under an update root, refusing maps that do not
 * match the target, and cleaning the per-hash chunk cache. Each test builds its files in a
 * TempFolder that is disposed at the end. The planning test sends every map variant through one
 * local helper, so each refusal is checked against the same target file and expected hash.
 */
using System.Text.Json;
using FennoTo.Models;
using FennoTo.Services;

namespace FennoTo.Tests;

public class ChunkMapTests
{
    [Fact]
    public void PublishedMapCoversTheFileAndVerifiedCacheIsCleaned()
    {
        using var folder = new TempFolder();
        // 3 << 20 is 3 MiB, large enough that the map has to split into several chunks.
        var data = TempFolder.Random(3 << 20, 5);
        var path = folder.Write("Data/big.mpq", data);

        var map = KrakenVPlusChunkUpdateService.BuildMap(path);
        var json = JsonDocument.Parse(KrakenVPlusChunkUpdateService.SerializeMap(map)).RootElement;

        // Size and hash are compared as one tuple, so a failure shows both values together.
        Assert.Equal((3L << 20, TempFolder.Sha256(data)), (json.GetProperty("targetSize").GetInt64(), json.GetProperty("targetSha256").GetString()));
        Assert.Equal("gear64-v1", json.GetProperty("algorithm").GetString());
        // offset is where the next chunk must begin; each chunk has to start exactly where the
        // previous one ended, so any gap or overlap fails here.
        var offset = 0L;
        foreach (var chunk in map.Chunks)
        {
            Assert.Equal(offset, chunk.Offset);
            Assert.InRange(chunk.Length, 1, KrakenVPlusChunkUpdateService.MaxChunk);
            Assert.Equal(TempFolder.Sha256(data.AsSpan((int)chunk.Offset, chunk.Length).ToArray()), chunk.Sha256);
            offset += chunk.Length;
        }
        // The chunk lengths must add up to the whole file, so no tail is left out.
        Assert.Equal(data.Length, offset);
        // Only the last chunk may be shorter than MinChunk, because it takes whatever bytes
        // remain.
        Assert.All(map.Chunks.SkipLast(1), chunk => Assert.True(chunk.Length >= KrakenVPlusChunkUpdateService.MinChunk));

        var hash = TempFolder.Sha256(data);
        // The cache folder sits beside the target and is named from the target's file name plus
        // its whole-file hash.
        var cache = $"Data/big.mpq.kraken-chunks-{hash}/";
        // This file is named after a real chunk hash, so it counts as a cached chunk; notes.chunk
        // matches no chunk of the map.
        folder.Write(cache + map.Chunks[0].Sha256 + ".chunk", [1]);
        var foreign = folder.Write(cache + "notes.chunk", [2]);
        KrakenVPlusChunkUpdateService.CleanupVerifiedCache(path, hash);
        // Cleanup deletes only the files named after the map's chunks, and keeps the folder
        // because the foreign file is still in it.
        Assert.Equal([foreign], Directory.GetFiles(Path.GetDirectoryName(foreign)!));
        File.Delete(foreign);
        // With the foreign file gone, a second cleanup finds the folder empty and removes it.
        KrakenVPlusChunkUpdateService.CleanupVerifiedCache(path, hash);
        Assert.False(Directory.Exists(Path.GetDirectoryName(foreign)));
    }

    [Fact]
    public void MapPathMustStayBelowTheSource()
    {
        var root = new Uri("http://127.0.0.1/updates/");
        // The backslash becomes a slash and the space is escaped as %20 when the path is joined
        // under the root.
        Assert.Equal("http://127.0.0.1/updates/maps/a%20b.json", KrakenVPlusChunkUpdateService.ResolveMapUri(root, new ChunkMapReference { Path = @"maps\a b.json" }).AbsoluteUri);
        // Refused: null, empty, a climb out of the root, a dot segment, a rooted path, a drive
        // prefix and an empty segment.
        foreach (var path in new[] { null, "", "../maps/a.json", "maps/./a.json", "/maps/a.json", "C:maps/a.json", "maps//a.json" })
            Assert.Throws<InvalidDataException>(() => KrakenVPlusChunkUpdateService.ResolveMapUri(root, new ChunkMapReference { Path = path }));
    }

    [Fact]
    public async Task PlanRefusesMapsThatDoNotDescribeTheFile()
    {
        using var folder = new TempFolder();
        var data = TempFolder.Random(2 << 20, 6);
        var path = folder.Write("Data/big.mpq", data);
        var hash = TempFolder.Sha256(data);
        var map = KrakenVPlusChunkUpdateService.BuildMap(path);
        // Writes the map to map.json and builds a reference to it; size and hash default to the
        // real bytes, so only an overridden argument makes the reference disagree with the file.
        Task<ChunkPreparedPlan?> Plan(ClientChunkMap changed, long? referenceSize = null, string? referenceHash = null)
        {
            var bytes = KrakenVPlusChunkUpdateService.SerializeMap(changed);
            var mapPath = folder.Write("map.json", bytes);
            var reference = new ChunkMapReference { Path = "map.json", Size = referenceSize ?? bytes.Length, Sha256 = referenceHash ?? TempFolder.Sha256(bytes) };
            return KrakenVPlusChunkUpdateService.PreparePlanAsync(path, new Uri(mapPath), reference, data.Length, hash);
        }
        ClientChunkMap With(Action<ClientChunkMap> change)
        {
            // Clones map by a JSON round trip, so each change lands on a fresh copy and the
            // original map stays valid for the other cases.
            var copy = JsonSerializer.Deserialize<ClientChunkMap>(KrakenVPlusChunkUpdateService.SerializeMap(map), JsonSerializerOptions.Web)!;
            change(copy);
            return copy;
        }

        // The unchanged map with a matching reference gives a plan.
        Assert.NotNull(await Plan(map));
        // Refusals in order: reference hash does not match the map bytes, reference size does not
        // match, map describes another target hash, a chunk offset leaves a gap, and the chunks no
        // longer cover the whole file.
        await Assert.ThrowsAsync<InvalidDataException>(() => Plan(map, referenceHash: new string('0', 64)));
        await Assert.ThrowsAsync<InvalidDataException>(() => Plan(map, referenceSize: 10));
        await Assert.ThrowsAsync<InvalidDataException>(() => Plan(With(copy => copy.TargetSha256 = new string('0', 64))));
        await Assert.ThrowsAsync<InvalidDataException>(() => Plan(With(copy => copy.Chunks[1].Offset++)));
        await Assert.ThrowsAsync<InvalidDataException>(() => Plan(With(copy => copy.Chunks.RemoveAt(copy.Chunks.Count - 1))));
    }
}
