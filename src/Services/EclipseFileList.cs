/*
 * Plain property bags read and written with System.Text.Json: a file list carrying archive size,
 * address and per-file entries, and a cache that maps path keys to stamps of size, ticks and hash
 * for one folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace FennoTo.Services;

public sealed class EclipseFileList
{
    public long ArchiveSize { get; set; }
    public string ArchiveUrl { get; set; } = "";
    public List<EclipseFile> Files { get; set; } = new();
    public List<EclipseFile> RetiredPatches { get; set; } = new();
}

public sealed class EclipseFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long Offset { get; set; }
    public long CompressedSize { get; set; }
    public int Method { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class EclipseStamp
{
    public long Size { get; set; }
    public long Ticks { get; set; }
    public string Hash { get; set; } = "";
}

public sealed class EclipseVerificationCache
{
    public string Folder { get; set; } = "";
    /// <summary>
    /// Populate makes deserialisation add entries to this existing dictionary instead of replacing
    /// it, so its case-insensitive comparer survives loading.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, EclipseStamp> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
