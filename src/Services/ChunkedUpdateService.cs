/*
 * Immutable records for a chunked transfer: byte counts reported while it runs, its outcome, and
 * the chunk maps prepared before it starts.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using FennoTo.Diagnostics;
using FennoTo.Models;

namespace FennoTo.Services;

public sealed record ChunkTransferProgress(
    long PreparedBytes,
    long DownloadedBytes,
    long TotalDownloadBytes,
    long TargetBytes);

/// <summary>
/// FullTransferRequired defaults to false, so a result built without it does not ask for a full
/// transfer.
/// </summary>
public sealed record ChunkTransferResult(
    bool Success,
    long DownloadedBytes,
    long ReusedBytes,
    bool FullTransferRequired = false);

public sealed record ChunkPreparedPlan(
    ClientChunkMap Target,
    ClientChunkMap? Local,
    long MapDownloadedBytes,
    long NetworkDownloadBytes,
    long LocalLength,
    long LocalWriteTicks,
    string? ReferenceSha256);
