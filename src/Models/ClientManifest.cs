/*
 * Data shapes for a client manifest. A release header carries revision numbers, followed by one
 * entry per file with its path, size, SHA-256, an optional second accepted hash and an optional
 * reference to a chunk map file. The chunk map lists the offset, length and hash of each chunk of
 * that file.
 */
namespace FennoTo.Models;

public sealed class ClientManifest
{
    public int ManifestVersion { get; set; } = 1;
    public int ManifestRevision { get; set; }
    public string? ReleaseId { get; set; }
    public int ItemCacheRevision { get; set; }
    public int LocalizationCacheRevision { get; set; }
    public string ClientName { get; set; } = "WOW Kraken";
    public string ClientVersion { get; set; } = "1.12.1.5875";
    public DateTimeOffset GeneratedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<ManifestFile> Files { get; set; } = [];
}
public sealed class ManifestFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// The cleanup also treats this as a known hash when it prunes stale download artifacts.
    /// </summary>
    public string? BaseSha256 { get; set; }
    public ChunkMapReference? ChunkMap { get; set; }
}
public sealed class ChunkMapReference
{
    public string? Path { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
public sealed class ClientChunkMap
{
    public int Version { get; set; } = 1;
    public string Algorithm { get; set; } = "gear64-v1";
    public long TargetSize { get; set; }
    public string TargetSha256 { get; set; } = string.Empty;
    public List<ClientChunk> Chunks { get; set; } = [];
}
public sealed class ClientChunk
{
    public long Offset { get; set; }
    public int Length { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
