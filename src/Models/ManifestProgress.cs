/*
 * Small result and progress records passed between the manifest, verification, repair and
 * launcher-update code; all are plain carriers except for two computed properties.
 */
namespace FennoTo.Models;
public sealed class ManifestProgress { public string Stage { get; init; } = string.Empty; public int ProcessedFiles { get; init; } public int TotalFiles { get; init; } public string CurrentFile { get; init; } = string.Empty; public double? Percent { get; init; } public long? CurrentFileBytes { get; init; } public long? CurrentFileTotalBytes { get; init; } }
public sealed class ManifestGenerationResult { public string ManifestPath { get; init; } = string.Empty; public int FileCount { get; init; } public long TotalBytes { get; init; } }
/// <summary>
/// Percent is null when the total is unknown or not positive. Otherwise it uses integer division,
/// so 512 of 2048 bytes gives 25, and a download past its total is clamped to 100.
/// </summary>
public sealed class LauncherUpdateProgress { public long DownloadedBytes { get; init; } public long? TotalBytes { get; init; } public int? Percent => TotalBytes is null or <= 0 ? null : (int)Math.Clamp(DownloadedBytes * 100 / TotalBytes.Value, 0, 100); }
public sealed class VerificationProblem { public string Path { get; init; } = string.Empty; public string Reason { get; init; } = string.Empty; }
/// <summary>
/// The counts are filled in by the producer; nothing here checks that valid, missing, corrupt and
/// error files add up to the total.
/// </summary>
public sealed class VerificationResult { public int TotalFiles { get; init; } public int ValidFiles { get; init; } public int MissingFiles { get; init; } public int CorruptFiles { get; init; } public int ErrorFiles { get; init; } public List<VerificationProblem> Problems { get; init; } = []; }
public sealed class RealmProcessStatus { public bool Ok { get; set; } public bool Online { get; set; } public string Realm { get; set; } = string.Empty; public string Error { get; set; } = string.Empty; }
public sealed class RepairProgress { public string Stage { get; init; } = string.Empty; public int ProcessedFiles { get; init; } public int TotalFiles { get; init; } public long TotalBytesProcessed { get; init; } public long TotalBytes { get; init; } public long TotalDownloadedBytes { get; init; } public long NetworkDownloadedBytes { get; init; } public long? NetworkTotalBytes { get; init; } public string CurrentFile { get; init; } = string.Empty; public double? VerificationPercent { get; init; } public long? TotalNetworkBytes { get; init; } }
/// <summary>
/// IsSuccess needs zero failures and every requested file repaired. For example, 3 requested, 2
/// repaired and 0 failed is false, while 0 requested and 0 repaired counts as success.
/// </summary>
public sealed class RepairResult { public int RequestedFiles { get; init; } public int RepairedFiles { get; init; } public int FailedFiles { get; init; } public long DownloadedBytes { get; init; } public List<VerificationProblem> Problems { get; init; } = []; public bool IsSuccess => FailedFiles == 0 && RepairedFiles == RequestedFiles; }
