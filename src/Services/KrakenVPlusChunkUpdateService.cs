/*
 * Updates a local file to a target file by content-defined chunking. The existing file is cut into
 * chunks with a rolling gear fingerprint and matched against a JSON chunk map whose size and
 * SHA-256 are known in advance. PreparePlanAsync fetches and checks that map, chunks the local
 * file and estimates how many bytes must still be fetched. TryBuildAsync then writes the target
 * chunk by chunk from the existing file, from a per-target cache directory beside it, or from HTTP
 * byte ranges or a local file, verifying each chunk's hash and the whole file's hash. Downloaded
 * chunks are cached so a broken-off update can resume, and CleanupVerifiedCache removes that cache
 * afterwards.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using FennoTo.Models;
namespace FennoTo.Services;

public static class KrakenVPlusChunkUpdateService
{
    /// <summary>
    /// Each chunk is at least MinChunk bytes, except the file's last one, and at most MaxChunk
    /// bytes; ValidateMap enforces both limits on incoming maps too.
    /// </summary>
    public const int MinChunk = 32 * 1024;
    public const int MaxChunk = 512 * 1024;
    /// <summary>
    /// RangeLimit caps the bytes asked for in one range request, and MaxTarget caps the size of
    /// both target and existing file.
    /// </summary>
    private const int RangeLimit = 8 * 1024 * 1024;
    private const long MaxTarget = 64L * 1024 * 1024 * 1024;
    /// <summary>
    /// MaxMap caps the map size, which also keeps the checked int cast in ReadMapAsync from
    /// overflowing.
    /// </summary>
    private const int MaxMap = 16 * 1024 * 1024;
    private static readonly ulong[] Gear = MakeGear();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Automatic decompression is off so that the lengths and byte ranges checked below refer to
    /// the raw bytes sent.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromMinutes(10) };

    public static ClientChunkMap BuildMap(string path, CancellationToken cancellationToken = default)
    { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan); return BuildMap(stream, cancellationToken); }

    private static ClientChunkMap BuildMap(Stream stream, CancellationToken cancellationToken)
    {
        var map = new ClientChunkMap();
        using var file = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var input = new byte[128 * 1024];
        var chunk = new byte[MaxChunk];
        var length = 0;
        ulong fingerprint = 0;
        long offset = 0;
        // Hashing and offsets start at byte 0 whatever the stream's position was, so the stream
        // must be seekable.
        stream.Position = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = stream.Read(input, 0, input.Length);
            if (read == 0) break;
            file.AppendData(input, 0, read);
            for (var index = 0; index < read; index++)
            {
                var value = input[index];
                chunk[length++] = value;
                // Shifting one bit per byte means a byte's table value leaves the low 17 bits
                // after 17 more bytes, so the cut test depends only on recent content and
                // boundaries realign after an insertion or deletion.
                fingerprint = (fingerprint << 1) + Gear[value];
                if (length < MinChunk) continue;
                // A cut falls where the low 17 bits are zero, about once every 131,072 bytes past
                // the minimum, or is forced at MaxChunk; e.g. a run with no match cuts at exactly
                // 524,288 bytes.
                if ((fingerprint & 0x1FFFFUL) == 0 || length == MaxChunk)
                {
                    map.Chunks.Add(new ClientChunk { Offset = offset, Length = length, Sha256 = Hash(chunk.AsSpan(0, length)) });
                    // Resetting the fingerprint makes each chunk's boundary depend only on its own
                    // bytes.
                    offset += length; length = 0; fingerprint = 0;
                }
            }
        }
        // The remaining tail becomes the last chunk even when it is shorter than MinChunk; an
        // empty stream yields no chunks and a TargetSize of 0.
        if (length > 0) { map.Chunks.Add(new ClientChunk { Offset = offset, Length = length, Sha256 = Hash(chunk.AsSpan(0, length)) }); offset += length; }
        map.TargetSize = offset;
        map.TargetSha256 = Convert.ToHexString(file.GetHashAndReset()).ToLowerInvariant();
        return map;
    }
    public static byte[] SerializeMap(ClientChunkMap map) => JsonSerializer.SerializeToUtf8Bytes(map, JsonOptions);
    public static Uri ResolveMapUri(Uri sourceRoot, ChunkMapReference reference)
    {
        // Backslashes are made forward slashes first, so rooted paths, drive or scheme colons and
        // empty, "." or ".." segments are refused in either form.
        var relative = (reference.Path ?? throw new InvalidDataException("Missing chunk-map path.")).Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(relative) || relative.StartsWith('/') || relative.Contains(':') || relative.Split('/').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Invalid chunk-map path.");
        // Each segment is escaped on its own, and resolution follows Uri rules, so the last
        // segment of sourceRoot is replaced unless it ends with a slash.
        return new Uri(sourceRoot, string.Join('/', relative.Split('/').Select(Uri.EscapeDataString)));
    }

    public static async Task<ChunkPreparedPlan?> PreparePlanAsync(string existingPath, Uri mapUri, ChunkMapReference reference, long expectedSize, string expectedHash, CancellationToken cancellationToken = default)
    {
        // A null return means no chunked update is tried: no existing file, or a target under 1
        // MiB or over MaxTarget; a malformed reference instead throws.
        if (reference is null || !File.Exists(existingPath) || expectedSize < 1024 * 1024 || expectedSize > MaxTarget) return null;
        if (reference.Size <= 0 || reference.Size > MaxMap || !ValidHash(reference.Sha256) || !ValidHash(expectedHash)) throw new InvalidDataException("Invalid chunk-map reference.");
        var bytes = await ReadMapAsync(mapUri, reference.Size, cancellationToken).ConfigureAwait(false);
        // The map is checked against the reference hash before it is parsed.
        if (!Hash(bytes).Equals(reference.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Chunk-map SHA-256 mismatch.");
        var map = JsonSerializer.Deserialize<ClientChunkMap>(bytes, JsonOptions) ?? throw new InvalidDataException("Empty chunk map.");
        ValidateMap(map, expectedSize, expectedHash);
        await using var original = new FileStream(existingPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.RandomAccess | FileOptions.Asynchronous);
        if (original.Length > MaxTarget) return null;
        // Chunking the whole local file is CPU-bound, so it runs on the thread pool.
        var local = await Task.Run(() => BuildMap(original, cancellationToken), cancellationToken).ConfigureAwait(false);
        var available = local.Chunks.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var cached = await ReadCachedAsync(existingPath, expectedHash, map, cancellationToken).ConfigureAwait(false);
        // Only chunks found neither in the local file nor in the verified cache count, and a chunk
        // repeated in the map is counted each time.
        var remoteBytes = map.Chunks.Where(chunk => !available.Contains(Key(chunk)) && !cached.Contains(Key(chunk))).Sum(chunk => (long)chunk.Length);
        // Fetching 90% or more is treated as a full file: with expectedSize 10,000,000 and
        // 9,500,000 remote bytes the total becomes 10,000,000, which makes TryBuildAsync ask for a
        // full transfer.
        var predictedTotal = remoteBytes >= expectedSize * 9 / 10 ? expectedSize : remoteBytes;
        // Size and write-time ticks of the local file are recorded so TryBuildAsync can tell
        // whether it changed after the plan was made.
        return new ChunkPreparedPlan(map, local, bytes.Length, bytes.Length + predictedTotal, original.Length, File.GetLastWriteTimeUtc(existingPath).Ticks, reference.Sha256);
    }

    /// <summary>
    /// Builds targetPath in the map's order: each chunk comes from the existing file when a local
    /// chunk has the same length and hash, else from the chunk cache, else from referenceUri in
    /// byte ranges of at most RangeLimit. No plan, or one that predicts the whole file, asks for a
    /// full transfer and writes nothing.
    /// </summary>
    public static async Task<ChunkTransferResult> TryBuildAsync(string existingPath, string targetPath, Uri referenceUri, Uri mapUri, ChunkMapReference reference, long expectedSize, string expectedHash, Action<ChunkTransferProgress>? progress, CancellationToken cancellationToken, ChunkPreparedPlan? preparedPlan)
    {
        // A plan made earlier is used only while it is for the same map and the existing file
        // keeps the length and write time it was planned against.
        var info = new FileInfo(existingPath);
        var plan = preparedPlan is not null && string.Equals(preparedPlan.ReferenceSha256, reference.Sha256, StringComparison.OrdinalIgnoreCase) && info.Exists && info.Length == preparedPlan.LocalLength && info.LastWriteTimeUtc.Ticks == preparedPlan.LocalWriteTicks
            ? preparedPlan : await PreparePlanAsync(existingPath, mapUri, reference, expectedSize, expectedHash, cancellationToken).ConfigureAwait(false);
        // Without a plan nothing has been downloaded, so both byte counts are zero.
        if (plan is null) return new ChunkTransferResult(false, 0, 0, FullTransferRequired: true);
        // The downloaded count starts with the map's own bytes, so progress and the result include
        // them.
        long downloaded = plan.MapDownloadedBytes, reused = 0, written = 0;
        // NetworkDownloadBytes minus the map bytes is the predicted chunk total, which equals
        // expectedSize when PreparePlanAsync rounded it up.
        if (plan.NetworkDownloadBytes - plan.MapDownloadedBytes >= expectedSize) return new ChunkTransferResult(false, downloaded, 0, FullTransferRequired: true);
        var local = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first offset when the local file holds the same chunk more than once.
        foreach (var chunk in plan.Local?.Chunks ?? []) local.TryAdd(Key(chunk), chunk.Offset);
        // The cache is re-read here because a reused plan may be older than the cache's current
        // contents.
        var cached = await ReadCachedAsync(existingPath, expectedHash, plan.Target, cancellationToken).ConfigureAwait(false);
        var chunks = plan.Target.Chunks;
        var buffer = new byte[MaxChunk];
        using var file = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using var original = new FileStream(existingPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.RandomAccess | FileOptions.Asynchronous);
            await using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Every chunk, whatever its source, is hashed against the map before being added to
            // the whole-file hash and written, so a wrong chunk stops the build.
            async Task WriteAsync(ClientChunk chunk)
            {
                VerifyChunk(buffer, chunk);
                file.AppendData(buffer, 0, chunk.Length);
                await output.WriteAsync(buffer.AsMemory(0, chunk.Length), cancellationToken).ConfigureAwait(false);
                written += chunk.Length;
                progress?.Invoke(new ChunkTransferProgress(written, downloaded, plan.NetworkDownloadBytes, expectedSize));
            }
            for (var index = 0; index < chunks.Count;)
            {
                var chunk = chunks[index];
                if (local.TryGetValue(Key(chunk), out var offset))
                {
                    // Local chunks are read out of order, so each read seeks to the chunk's
                    // offset.
                    original.Position = offset;
                    await original.ReadExactlyAsync(buffer.AsMemory(0, chunk.Length), cancellationToken).ConfigureAwait(false);
                }
                else if (cached.Contains(Key(chunk)))
                {
                    await using var input = new FileStream(CacheFile(existingPath, expectedHash, chunk), FileMode.Open, FileAccess.Read, FileShare.Read, MaxChunk, FileOptions.Asynchronous);
                    await input.ReadExactlyAsync(buffer.AsMemory(0, chunk.Length), cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Neighbouring chunks found neither locally nor in the cache share one range.
                    var end = index; long length = 0;
                    while (end < chunks.Count && !local.ContainsKey(Key(chunks[end])) && !cached.Contains(Key(chunks[end])) && length + chunks[end].Length <= RangeLimit) length += chunks[end++].Length;
                    // The range starts at the first missing chunk's offset and covers the gathered
                    // chunks; since one chunk is at most MaxChunk and RangeLimit is larger, at
                    // least one chunk is always included.
                    await using var body = await OpenRangeAsync(referenceUri, chunk.Offset, length, expectedSize, cancellationToken).ConfigureAwait(false);
                    for (; index < end; index++)
                    {
                        await body.Stream.ReadExactlyAsync(buffer.AsMemory(0, chunks[index].Length), cancellationToken).ConfigureAwait(false);
                        downloaded += chunks[index].Length;
                        await WriteAsync(chunks[index]);
                        // A downloaded chunk is kept so an update broken off resumes without it.
                        if (!body.IsLocal) await SaveChunkAsync(existingPath, expectedHash, chunks[index], buffer, cancellationToken).ConfigureAwait(false);
                    }
                    // The inner loop has already advanced index and written the chunks, so the
                    // reused count and the increment below are skipped.
                    continue;
                }
                reused += chunk.Length;
                await WriteAsync(chunk);
                index++;
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Convert.ToHexString yields upper-case hex, so the comparison ignores case.
            if (output.Length != expectedSize || !Convert.ToHexString(file.GetHashAndReset()).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Chunked update does not match the manifest.");
        }
        catch
        {
            // A broken build leaves no half-written target for the whole-file fallback.
            File.Delete(targetPath);
            // After the target is removed the original exception is rethrown unchanged.
            throw;
        }
        return new ChunkTransferResult(true, downloaded, reused);
    }

    /// <summary>
    /// The cache sits beside the existing file and is keyed by the target hash, so chunks for
    /// different targets never mix.
    /// </summary>
    private static string CacheDirectory(string existingPath, string hash) => existingPath + ".kraken-chunks-" + hash.ToLowerInvariant();
    private static string CacheFile(string existingPath, string hash, ClientChunk chunk) => Path.Combine(CacheDirectory(existingPath, hash), chunk.Sha256.ToLowerInvariant() + ".chunk");
    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    private static async Task<HashSet<string>> ReadCachedAsync(string existingPath, string hash, ClientChunkMap map, CancellationToken token)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var directory = CacheDirectory(existingPath, hash);
        // A missing cache yields an empty set, while a cache directory that is a reparse point
        // throws.
        if (!Directory.Exists(directory)) return result; if (IsLink(directory)) throw new IOException("Chunk cache cannot be a link.");
        var buffer = new byte[MaxChunk];
        foreach (var chunk in map.Chunks)
        {
            // A chunk repeated in the map is checked only once.
            token.ThrowIfCancellationRequested(); if (result.Contains(Key(chunk))) continue;
            var cached = CacheFile(existingPath, hash, chunk); if (!File.Exists(cached)) continue;
            if (IsLink(cached)) throw new IOException("Cached chunk cannot be a link.");
            await using var input = new FileStream(cached, FileMode.Open, FileAccess.Read, FileShare.Read, MaxChunk, FileOptions.Asynchronous);
            // A cached file of the wrong length is ignored, not deleted, and a hash mismatch is
            // likewise only skipped.
            if (input.Length != chunk.Length) continue;
            await input.ReadExactlyAsync(buffer.AsMemory(0, chunk.Length), token).ConfigureAwait(false);
            if (Hash(buffer.AsSpan(0, chunk.Length)).Equals(chunk.Sha256, StringComparison.OrdinalIgnoreCase)) result.Add(Key(chunk));
        }
        return result;
    }
    private static async Task SaveChunkAsync(string existingPath, string hash, ClientChunk chunk, byte[] buffer, CancellationToken token)
    {
        // Writing to a uniquely named temp file and then moving it over the final name means a
        // partly written chunk never appears under a valid cache name.
        var directory = CacheDirectory(existingPath, hash); var path = CacheFile(existingPath, hash, chunk); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // I/O and access errors are logged and swallowed, so failing to cache a chunk never stops
        // the update; the finally clause removes any temp file left behind.
        try { Directory.CreateDirectory(directory); if (IsLink(directory) || (File.Exists(path) && IsLink(path))) throw new IOException("Chunk cache cannot be a link."); await File.WriteAllBytesAsync(temp, buffer.AsMemory(0, chunk.Length).ToArray(), token).ConfigureAwait(false); File.Move(temp, path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LauncherLogger.Warning("Could not retain downloaded chunk: " + ex.Message); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Deletes only non-link .chunk files whose names are 64 hex digits, then the directory only if
    /// it ends up empty; an invalid hash or a linked directory leaves everything in place.
    /// </summary>
    public static void CleanupVerifiedCache(string existingPath, string hash)
    {
        if (!ValidHash(hash)) return; var directory = CacheDirectory(existingPath, hash); if (!Directory.Exists(directory) || IsLink(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, "*.chunk")) if (ValidHash(Path.GetFileNameWithoutExtension(file)))
            { if (IsLink(file)) continue; try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
        if (!Directory.EnumerateFileSystemEntries(directory).Any()) { try { Directory.Delete(directory); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    private static void ValidateMap(ClientChunkMap map, long size, string hash)
    {
        // The chunk count is bounded by size / MinChunk + 2, e.g. 34 chunks for a 1 MiB target.
        if (map.Version != 1 || map.Algorithm != "gear64-v1" || map.TargetSize != size || !string.Equals(map.TargetSha256, hash, StringComparison.OrdinalIgnoreCase) || map.Chunks is null || map.Chunks.Count == 0 || map.Chunks.Count > (size / MinChunk) + 2) throw new InvalidDataException("Chunk map does not describe the requested file.");
        long offset = 0;
        foreach (var chunk in map.Chunks)
        {
            // Chunks must be contiguous from offset 0 with no gaps or overlaps, and the checked
            // sum throws on overflow.
            if (chunk is null || chunk.Offset != offset || chunk.Length <= 0 || chunk.Length > MaxChunk || !ValidHash(chunk.Sha256)) throw new InvalidDataException("Invalid chunk interval.");
            offset = checked(offset + chunk.Length); if (offset > size) throw new InvalidDataException("Chunk map exceeds target size.");
        }
        if (offset != size) throw new InvalidDataException("Incomplete chunk map.");
    }
    private static async Task<byte[]> ReadMapAsync(Uri uri, long expectedSize, CancellationToken cancellationToken)
    {
        if (uri.IsFile)
        {
            // A local map is checked only by length here; PreparePlanAsync checks its hash.
            var info = new FileInfo(uri.LocalPath); if (info.Length != expectedSize) throw new InvalidDataException("Local chunk-map size mismatch.");
            return await File.ReadAllBytesAsync(uri.LocalPath, cancellationToken).ConfigureAwait(false);
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, uri); request.Headers.AcceptEncoding.ParseAdd("identity");
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // Only a 200 response with no content encoding is accepted, and a declared length must
        // equal the expected size.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0 || (response.Content.Headers.ContentLength is long contentLength && contentLength != expectedSize)) throw new InvalidDataException("Invalid chunk-map response.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var bytes = new byte[checked((int)expectedSize)]; await input.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        // Reading one byte past the expected size catches a body longer than declared or than the
        // reference says.
        if (await input.ReadAsync(new byte[1], cancellationToken).ConfigureAwait(false) != 0) throw new InvalidDataException("Oversized chunk map."); return bytes;
    }
    private static async Task<RangeBody> OpenRangeAsync(Uri uri, long offset, long length, long targetSize, CancellationToken cancellationToken)
    {
        if (uri.IsFile)
        {
            var stream = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.RandomAccess | FileOptions.Asynchronous);
            // A local source must have exactly the target size; its stream is returned marked
            // local so its chunks are not cached.
            if (stream.Length != targetSize) { await stream.DisposeAsync(); throw new InvalidDataException("Local target size mismatch."); }
            stream.Position = offset; return new RangeBody(stream, null, true);
        }
        // The Range header's end is inclusive: offset 1,048,576 with length 65,536 asks for bytes
        // 1,048,576 to 1,114,111.
        using var request = new HttpRequestMessage(HttpMethod.Get, uri) { Headers = { Range = new RangeHeaderValue(offset, checked(offset + length - 1)) } };
        request.Headers.AcceptEncoding.ParseAdd("identity");
        var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var range = response.Content.Headers.ContentRange;
        // The response must be 206 with a bytes Content-Range matching the request exactly and
        // reporting the full target size as its total.
        if (response.StatusCode != HttpStatusCode.PartialContent || range?.Unit != "bytes" || range.From != offset || range.To != offset + length - 1 || range.Length != targetSize || response.Content.Headers.ContentEncoding.Count != 0 || (response.Content.Headers.ContentLength is long contentLength && contentLength != length))
        { response.Dispose(); throw new InvalidDataException("Update source did not return the requested byte range."); }
        // On success the response is owned by the returned RangeBody and disposed with it; on any
        // failure here it is disposed at once.
        try { return new RangeBody(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), response); }
        catch { response.Dispose(); throw; }
    }

    private static void VerifyChunk(byte[] buffer, ClientChunk chunk)
    { if (!Hash(buffer.AsSpan(0, chunk.Length)).Equals(chunk.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Chunk SHA-256 mismatch."); }
    /// <summary>
    /// Chunks are matched by length and hash together, such as "65536:" followed by the hex digest,
    /// never by offset.
    /// </summary>
    private static string Key(ClientChunk chunk) => chunk.Length.ToString() + ":" + chunk.Sha256;
    /// <summary>
    /// Lower-case hex, so the cache file names built from it are consistent.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    /// <summary>
    /// Accepts exactly 64 hex digits in either case; null or any other length is invalid.
    /// </summary>
    private static bool ValidHash(string? hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);
    private static ulong[] MakeGear()
    {
        // The table is filled from a fixed seed by repeatedly adding a constant and mixing with
        // shifts and multiplies, so it is identical on every run, which chunk boundaries and
        // hashes need to match those of the map.
        var result = new ulong[256]; ulong state = 0x4B52414B454E0001;
        for (var i = 0; i < result.Length; i++) { state += 0x9E3779B97F4A7C15; var z = state; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9; z = (z ^ (z >> 27)) * 0x94D049BB133111EB; result[i] = z ^ (z >> 31); }
        return result;
    }
    /// <summary>
    /// Disposing the body closes the stream first and then the HTTP response, if there is one.
    /// </summary>
    private sealed class RangeBody(Stream stream, HttpResponseMessage? response, bool isLocal = false) : IAsyncDisposable
    {
        public Stream Stream { get; } = stream;
        public bool IsLocal { get; } = isLocal;
        public async ValueTask DisposeAsync() { await Stream.DisposeAsync().ConfigureAwait(false); response?.Dispose(); }
    }
}
