/*
 * Repairs the game client files named by verification problems: it checks them against the
 * manifest, downloads or copies replacements, verifies them and installs them. Files that have
 * healed since verification are dropped in a hash pre-check. A planning pass then estimates
 * network traffic and prepares chunk-delta plans. The main loop tries a chunk-delta build first
 * and falls back to a whole-file transfer from a local folder or over HTTP. Every result must
 * match the manifest size and SHA-256 before install. Only the caller's cancellation ends the run;
 * any other failure is recorded against its file, and the loop moves on.
 */
using System.Net.Http;
using FennoTo.Models;

namespace FennoTo.Services;

public static class RepairService
{
    /// <summary>
    /// The update source resolves to one of two kinds, and that kind selects the base URI form, the
    /// reference URI and the fallback transfer method.
    /// </summary>
    private enum SourceKind
    {
        LocalDirectory,
        Http
    }

    /// <summary>
    /// Shared by every repair, and used here only by the legacy HTTP download. When its ten-minute
    /// timeout expires, HttpClient throws a TaskCanceledException while the caller's token stays
    /// uncancelled, so the catch filters treat it as a failure of one file.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Public entry that takes a manifest path; the manifest is loaded inside the background task.
    /// </summary>
    public static Task<RepairResult> RepairClientAsync(
        string rootDirectory,
        string manifestPath,
        IReadOnlyCollection<VerificationProblem> verificationProblems,
        string updateSource,
        IProgress<RepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Task.Run moves manifest loading, hashing and copying off the calling thread. If the
        // token is already cancelled, the returned task is cancelled before any work starts.
        return Task.Run(() => RepairClientCoreAsync(
            rootDirectory,
            manifestPath,
            verificationProblems,
            updateSource,
            progress,
            cancellationToken), cancellationToken);
    }

    private static async Task<RepairResult> RepairClientCoreAsync(
        string rootDirectory,
        string manifestPath,
        IReadOnlyCollection<VerificationProblem> verificationProblems,
        string updateSource,
        IProgress<RepairProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Once loaded, the manifest goes to the same core routine that callers with a manifest
        // already in hand reach through the internal overload.
        var manifest = await ManifestService.LoadManifestAsync(manifestPath, cancellationToken);
        return await RepairClientCoreAsync(
            rootDirectory,
            manifest,
            verificationProblems,
            updateSource,
            progress,
            cancellationToken);
    }

    /// <summary>
    /// Overload for callers that already hold a parsed manifest, so the file is not read twice.
    /// </summary>
    internal static Task<RepairResult> RepairClientAsync(
        string rootDirectory,
        ClientManifest manifest,
        IReadOnlyCollection<VerificationProblem> verificationProblems,
        string updateSource,
        IProgress<RepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => RepairClientCoreAsync(
            rootDirectory,
            manifest,
            verificationProblems,
            updateSource,
            progress,
            cancellationToken), cancellationToken);
    }

    private static async Task<RepairResult> RepairClientCoreAsync(
        string rootDirectory,
        ClientManifest manifest,
        IReadOnlyCollection<VerificationProblem> verificationProblems,
        string updateSource,
        IProgress<RepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A blank source fails the whole call before any file is touched.
        if (string.IsNullOrWhiteSpace(updateSource))
        {
            throw new InvalidOperationException("Источник обновлений не настроен.");
        }

        // Keys use forward slashes and ignore case, so "Data\a.mpq" and "data/A.MPQ" are the same
        // key; two manifest entries that normalize to the same key make ToDictionary throw
        // ArgumentException.
        Dictionary<string, ManifestFile> manifestByPath = manifest.Files.ToDictionary(
            static file => NormalizeRelativePath(file.Path),
            StringComparer.OrdinalIgnoreCase);

        // Several problems for one file collapse into one request; for example, a size problem and
        // a hash problem for the same path give a single entry.
        List<string> requestedPaths = verificationProblems
            .Select(static problem => NormalizeRelativePath(problem.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A problem path that is missing from the manifest aborts the whole repair before any
        // download starts.
        foreach (string path in requestedPaths)
        {
            if (!manifestByPath.ContainsKey(path))
            {
                throw new InvalidDataException($"Файл отсутствует в списке обновлений: {path}.");
            }
        }

        // With no problems there is nothing to do, and a result with zero counters is returned.
        if (requestedPaths.Count == 0)
        {
            return new RepairResult
            {
                RequestedFiles = 0,
                RepairedFiles = 0,
                FailedFiles = 0,
                DownloadedBytes = 0
            };
        }

        var unrepairedPaths = new List<string>();
        int precheckedFiles = 0;

        // Pre-check: a file may have become valid since verification, so each one is hashed again
        // and only real mismatches go on. The hash runs only when the size already matches, which
        // skips costly hashing of truncated or missing files.
        foreach (string path in requestedPaths)
        {
            ManifestFile expected = manifestByPath[path];
            // A path-resolution exception here is outside the try and aborts the whole repair.
            string destinationPath = ManifestService.ResolveSafePath(rootDirectory, path);
            bool alreadyValid = false;

            try
            {
                if (File.Exists(destinationPath) &&
                    new FileInfo(destinationPath).Length == expected.Size)
                {
                    // The progress callback reports the hash percentage of the current file, with
                    // precheckedFiles as the count already checked.
                    string currentHash = await ManifestService.ComputeSha256Async(
                        destinationPath,
                        cancellationToken,
                        (done, total) => progress?.Report(new RepairProgress
                        {
                            Stage = "Проверка установленного файла",
                            CurrentFile = path,
                            ProcessedFiles = precheckedFiles,
                            TotalFiles = requestedPaths.Count,
                            VerificationPercent = FileHashProgress.Percent(done, total)
                        }));
                    // Hex digests are compared without regard to case, so an uppercase manifest
                    // hash still matches.
                    alreadyValid = string.Equals(
                        currentHash,
                        expected.Sha256,
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any non-cancellation error, such as a locked file, only logs a warning;
                // alreadyValid stays false and the file is queued for repair.
                LauncherLogger.Warning($"Pre-repair validation failed for {path}: {exception.Message}");
            }

            if (alreadyValid)
            {
                LauncherLogger.Info($"Repair skipped, file is already valid: {path}");
            }
            else
            {
                unrepairedPaths.Add(path);
            }

            precheckedFiles++;
        }

        // From here on only the files that failed the pre-check count. For example, 5 problems
        // with 2 files already valid leaves 3, and RequestedFiles in the result reports 3.
        requestedPaths = unrepairedPaths;

        // If every file passed the pre-check, nothing is downloaded and a zeroed result is
        // returned.
        if (requestedPaths.Count == 0)
        {
            return new RepairResult
            {
                RequestedFiles = 0,
                RepairedFiles = 0,
                FailedFiles = 0,
                DownloadedBytes = 0
            };
        }

        // The target byte total is the sum of the manifest sizes of the remaining files, for
        // example 2 MiB + 3 MiB = 5 MiB. It drives the overall "processed" progress regardless of
        // how much actually travels over the network.
        long totalBytes = requestedPaths.Sum(path => manifestByPath[path].Size);
        long completedBytes = 0;
        long transferredBytes = 0;
        int repairedFiles = 0;
        int failedFiles = 0;
        var problems = new List<VerificationProblem>();
        // An unusable source throws here, outside any per-file try, so the whole repair stops.
        SourceKind sourceKind = ResolveSourceKind(updateSource, out string normalizedSource);
        var preparedPlans = new Dictionary<string, ChunkPreparedPlan>(StringComparer.OrdinalIgnoreCase);
        long plannedNetworkBytes = 0;
        // A single failed estimate sets this to false, and every later progress report then gives
        // TotalNetworkBytes as null instead of a partial sum.
        bool networkPlanKnown = true;

        // Рассчитываем сетевую дельту до старта восстановления.
        foreach (string path in requestedPaths)
        {
            // Cancellation is checked before each file's estimate, so a long planning pass can be
            // abandoned between files.
            cancellationToken.ThrowIfCancellationRequested();
            ManifestFile expected = manifestByPath[path];
            string destinationPath = ManifestService.ResolveSafePath(rootDirectory, path);
            progress?.Report(new RepairProgress
            {
                Stage = "Расчёт загрузки",
                CurrentFile = path,
                TotalFiles = requestedPaths.Count,
                TotalBytes = totalBytes,
                TotalDownloadedBytes = transferredBytes
            });

            try
            {
                ChunkPreparedPlan? preparedPlan = null;
                // A chunk plan is prepared only for files that have a chunk map, are at least
                // 1,048,576 bytes and already exist locally to serve as the delta base.
                if (expected.ChunkMap is not null &&
                    expected.Size >= 1024 * 1024 &&
                    File.Exists(destinationPath))
                {
                    // For a local folder the base URI gets a trailing separator; without it,
                    // relative resolution of the map path would replace the folder's last segment
                    // instead of going inside it.
                    Uri baseUri = sourceKind == SourceKind.Http
                        ? new Uri(normalizedSource)
                        : new Uri(Path.GetFullPath(normalizedSource).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar);
                    preparedPlan = await KrakenVPlusChunkUpdateService.PreparePlanAsync(
                        destinationPath,
                        KrakenVPlusChunkUpdateService.ResolveMapUri(baseUri, expected.ChunkMap),
                        expected.ChunkMap,
                        expected.Size,
                        expected.Sha256,
                        cancellationToken);
                }

                if (preparedPlan is null)
                {
                    // Without a plan, the full file size is counted as expected network traffic.
                    plannedNetworkBytes += expected.Size;
                }
                else
                {
                    preparedPlans.Add(path, preparedPlan);
                    plannedNetworkBytes += preparedPlan.NetworkDownloadBytes;
                    // The map bytes fetched during planning are added to transferredBytes now; the
                    // main loop subtracts them again as prefetchedMetadata so they are counted
                    // once.
                    transferredBytes += preparedPlan.MapDownloadedBytes;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // A failed estimate only drops the known network total; the file is still
                // repaired.
                networkPlanKnown = false;
                LauncherLogger.Warning($"Transfer estimate unavailable for {path}: {exception.Message}");
            }
        }

        LauncherLogger.Info($"Repair network plan: known={networkPlanKnown}; network={plannedNetworkBytes}; target={totalBytes}; files={requestedPaths.Count}.");
        // Main pass: one file per iteration, with i reported as the number of files already
        // finished.
        for (int i = 0; i < requestedPaths.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string relativePath = requestedPaths[i];
            ManifestFile expected = manifestByPath[relativePath];
            // Path resolution and the directory check below sit before the try, so a failure in
            // them aborts the whole repair rather than failing one file.
            string destinationPath = ManifestService.ResolveSafePath(rootDirectory, relativePath);
            // A missing plan leaves preparedPlan null, and the chunk build then works without a
            // prepared plan.
            preparedPlans.TryGetValue(relativePath, out ChunkPreparedPlan? preparedPlan);
            // The map bytes for this file were already added to transferredBytes in planning; they
            // are subtracted from the chunk build's downloaded count in totals and progress.
            long prefetchedMetadata = preparedPlan?.MapDownloadedBytes ?? 0;
            string? destinationDirectory = Path.GetDirectoryName(destinationPath);

            if (string.IsNullOrWhiteSpace(destinationDirectory))
            {
                throw new InvalidDataException($"Не удалось определить папку назначения: {relativePath}");
            }

            // The GUID, written as 32 hex digits, makes a new temp file beside the destination for
            // each attempt. FileMode.CreateNew in the copy helpers therefore does not collide with
            // a leftover file.
            string tempPath = destinationPath + ".kraken-" + Guid.NewGuid().ToString("N") + ".download";

            try
            {
                // The destination folder may not exist yet for a missing file, and the temp file
                // goes into the same folder.
                Directory.CreateDirectory(destinationDirectory);

                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                progress?.Report(new RepairProgress
                {
                    Stage = "Восстановление",
                    ProcessedFiles = i,
                    TotalFiles = requestedPaths.Count,
                    CurrentFile = relativePath,
                    TotalBytesProcessed = completedBytes,
                    TotalBytes = totalBytes,
                    TotalNetworkBytes = networkPlanKnown ? plannedNetworkBytes : null,
                    TotalDownloadedBytes = transferredBytes
                });

                // The default result (not successful, no bytes, no full transfer required) leads
                // to the whole-file fallback unless the MPQ guard below applies.
                ChunkTransferResult partial = new(false, 0, 0, false);
                // Unlike planning, this attempt has no minimum size; any existing file with a
                // chunk map is tried.
                if (expected.ChunkMap is not null && File.Exists(destinationPath))
                {
                    try
                    {
                        Uri baseUri = sourceKind == SourceKind.Http
                            ? new Uri(normalizedSource)
                            : new Uri(Path.GetFullPath(normalizedSource).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar);
                        // The reference URI points at the complete file in the source: an escaped
                        // URL for HTTP, or a resolved path inside the local folder.
                        Uri referenceUri = sourceKind == SourceKind.Http
                            ? BuildFileUri(normalizedSource, relativePath)
                            : new Uri(ManifestService.ResolveSafePath(normalizedSource, relativePath));
                        Uri mapUri = KrakenVPlusChunkUpdateService.ResolveMapUri(baseUri, expected.ChunkMap);
                        // The preparedPlan from planning is passed in, so its map is not fetched
                        // again.
                        partial = await KrakenVPlusChunkUpdateService.TryBuildAsync(
                            destinationPath,
                            tempPath,
                            referenceUri,
                            mapUri,
                            expected.ChunkMap,
                            expected.Size,
                            expected.Sha256,
                            p => progress?.Report(new RepairProgress
                            {
                                Stage = "Докачивание изменений",
                                ProcessedFiles = i,
                                TotalFiles = requestedPaths.Count,
                                CurrentFile = relativePath,
                                TotalBytesProcessed = completedBytes + p.PreparedBytes,
                                TotalBytes = totalBytes,
                                TotalNetworkBytes = networkPlanKnown ? plannedNetworkBytes : null,
                                TotalDownloadedBytes = transferredBytes + p.DownloadedBytes - prefetchedMetadata,
                                NetworkDownloadedBytes = p.DownloadedBytes,
                                NetworkTotalBytes = p.TotalDownloadBytes
                            }),
                            cancellationToken,
                            preparedPlan);
                    }
                    catch (Exception mapException) when (
                        mapException is IOException or InvalidDataException or ArgumentException or UriFormatException)
                    {
                        // Only these exception types are swallowed, and the file then falls back
                        // to a full transfer. Other errors, such as HttpRequestException,
                        // propagate to the per-file catch and fail the file with no fallback.
                        LauncherLogger.Warning($"Optional chunk-map reference unavailable: {mapException.Message}");
                    }
                }

                // An existing MPQ of at least 1 MiB whose delta failed without the chunk service
                // asking for a full transfer is not downloaded whole. The bytes it did fetch are
                // still counted, and the throw records this file as failed.
                if (!partial.Success &&
                    !partial.FullTransferRequired &&
                    expected.ChunkMap is not null &&
                    expected.Size >= 1024 * 1024 &&
                    File.Exists(destinationPath) &&
                    relativePath.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
                {
                    // Установленный MPQ не заменяется полной загрузкой после неудачной докачки.
                    transferredBytes += Math.Max(0, partial.DownloadedBytes - prefetchedMetadata);
                    throw new IOException("Не удалось докачать изменения. Повторите обновление; установленный архив сохранён. Полная загрузка большого файла автоматически не запускается.");
                }

                // Clamped at zero so a chunk result smaller than the prefetched map bytes cannot
                // lower the total. For example, 300 downloaded with 500 prefetched gives 0, not
                // -200.
                long completedNetworkBytes = Math.Max(0, partial.DownloadedBytes - prefetchedMetadata);
                if (!partial.Success)
                {
                    // The whole-file fallback runs only when the delta did not succeed. Progress
                    // then adds the fallback's running byte count to whatever the delta already
                    // fetched.
                    long fallbackDownloaded = sourceKind switch
                    {
                        SourceKind.LocalDirectory =>
                            await CopyFromLocalAsync(
                                normalizedSource,
                                relativePath,
                                tempPath,
                                bytes => progress?.Report(new RepairProgress
                                {
                                    Stage = "Восстановление",
                                    ProcessedFiles = i,
                                    TotalFiles = requestedPaths.Count,
                                    CurrentFile = relativePath,
                                    TotalBytesProcessed = completedBytes + bytes,
                                    TotalBytes = totalBytes,
                                    TotalNetworkBytes = networkPlanKnown ? plannedNetworkBytes : null,
                                    TotalDownloadedBytes = transferredBytes + partial.DownloadedBytes - prefetchedMetadata + bytes,
                                    NetworkDownloadedBytes = bytes,
                                    NetworkTotalBytes = expected.Size
                                }),
                                cancellationToken),
                        SourceKind.Http =>
                            await DownloadFromHttpAsync(
                                normalizedSource,
                                relativePath,
                                tempPath,
                                destinationPath,
                                expected.Size,
                                expected.Sha256,
                                bytes => progress?.Report(new RepairProgress
                                {
                                    Stage = "Загрузка",
                                    ProcessedFiles = i,
                                    TotalFiles = requestedPaths.Count,
                                    CurrentFile = relativePath,
                                    TotalBytesProcessed = completedBytes + bytes,
                                    TotalBytes = totalBytes,
                                    TotalNetworkBytes = networkPlanKnown ? plannedNetworkBytes : null,
                                    TotalDownloadedBytes = transferredBytes + partial.DownloadedBytes - prefetchedMetadata + bytes,
                                    NetworkDownloadedBytes = bytes,
                                    NetworkTotalBytes = expected.Size
                                }),
                                cancellationToken),
                        _ => throw new InvalidOperationException("Неподдерживаемый источник обновлений.")
                    };

                    // This file's network bytes are the delta bytes (less prefetched map bytes)
                    // plus the fallback bytes.
                    completedNetworkBytes += fallbackDownloaded;
                }

                transferredBytes += completedNetworkBytes;

                // The size check runs before hashing, so a short or long download fails quickly.
                // If no temp file was produced, reading Length throws FileNotFoundException, which
                // the per-file catch records.
                FileInfo tempInfo = new(tempPath);
                if (tempInfo.Length != expected.Size)
                {
                    throw new InvalidDataException(
                        $"Скачанный файл имеет размер {tempInfo.Length} вместо {expected.Size} байт.");
                }

                progress?.Report(new RepairProgress
                {
                    Stage = "Проверка SHA-256",
                    ProcessedFiles = i,
                    TotalFiles = requestedPaths.Count,
                    CurrentFile = relativePath,
                    TotalBytesProcessed = completedBytes + expected.Size,
                    TotalBytes = totalBytes,
                    TotalNetworkBytes = networkPlanKnown ? plannedNetworkBytes : null,
                    TotalDownloadedBytes = transferredBytes
                });

                string downloadedHash = await ManifestService.ComputeSha256Async(
                    tempPath,
                    cancellationToken,
                    (done, total) => progress?.Report(new RepairProgress
                    {
                        Stage = "Проверка загруженного файла",
                        CurrentFile = relativePath,
                        ProcessedFiles = i,
                        TotalFiles = requestedPaths.Count,
                        VerificationPercent = FileHashProgress.Percent(done, total),
                        TotalNetworkBytes = networkPlanKnown ? plannedNetworkBytes : null,
                        TotalDownloadedBytes = transferredBytes
                    }));

                // The hash must match before install, so a corrupt download never replaces the
                // existing file.
                if (!string.Equals(downloadedHash, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "SHA-256 загруженного файла не совпадает с manifest.json.");
                }

                // The replacement happens only after both the size check and the hash check have
                // passed.
                ClientFileReplacementService.InstallVerified(tempPath, destinationPath);

                // Кэш очищается только после установки проверенного файла.
                if (sourceKind == SourceKind.Http &&
                    BuildFileUri(normalizedSource, relativePath).AbsolutePath
                        .StartsWith(
                            "/updates/vanillaplus/",
                            StringComparison.OrdinalIgnoreCase))
                {
                    // Runs only for HTTP sources whose file URL path starts with the prefix that
                    // also selects resumable downloads.
                    KrakenVPlusChunkUpdateService.CleanupVerifiedCache(destinationPath, expected.Sha256);
                }

                // completedBytes advances by the manifest size of each repaired file, whether it
                // was built from a delta or a full transfer.
                completedBytes += expected.Size;
                repairedFiles++;
                LauncherLogger.Info($"Repaired file: {relativePath}");
                progress?.Report(new RepairProgress
                {
                    Stage = "Восстановление",
                    ProcessedFiles = i + 1,
                    TotalFiles = requestedPaths.Count,
                    CurrentFile = relativePath,
                    TotalBytesProcessed = completedBytes,
                    TotalBytes = totalBytes,
                    TotalNetworkBytes = networkPlanKnown ? plannedNetworkBytes : null,
                    TotalDownloadedBytes = transferredBytes
                });
            }
            // Only the caller's cancellation stops the repair; an HTTP timeout fails this file alone.
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The error message becomes the file's problem reason, and the loop goes on to the
                // next file.
                failedFiles++;
                problems.Add(new VerificationProblem
                {
                    Path = relativePath,
                    Reason = exception.Message
                });
                LauncherLogger.Error(exception, $"Failed to repair file: {relativePath}");

                // Temp cleanup is best effort; a delete failure is ignored so it does not mask the
                // original error.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }

                // ProcessedFiles is i + 1, so the failed file still counts as processed in
                // progress.
                progress?.Report(new RepairProgress
                {
                    Stage = "Ошибка восстановления",
                    ProcessedFiles = i + 1,
                    TotalFiles = requestedPaths.Count,
                    CurrentFile = relativePath,
                    TotalBytesProcessed = completedBytes,
                    TotalBytes = totalBytes,
                    TotalNetworkBytes = networkPlanKnown ? plannedNetworkBytes : null,
                    TotalDownloadedBytes = transferredBytes
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled repair leaves no temp file beside the game files.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }

                // Rethrowing after cleanup ends the whole repair; files already installed stay
                // installed.
                throw;
            }
        }

        // RequestedFiles counts only the files left after the pre-check. DownloadedBytes includes
        // map, delta and fallback bytes, including those of files that later failed.
        return new RepairResult
        {
            RequestedFiles = requestedPaths.Count,
            RepairedFiles = repairedFiles,
            FailedFiles = failedFiles,
            DownloadedBytes = transferredBytes,
            Problems = problems
        };
    }

    private static SourceKind ResolveSourceKind(string updateSource, out string normalizedSource)
    {
        string source = updateSource.Trim().Trim('"');

        if (Directory.Exists(source))
        {
            normalizedSource = Path.GetFullPath(source);
            return SourceKind.LocalDirectory;
        }

        if (Uri.TryCreate(source, UriKind.Absolute, out Uri? uri))
        {
            if (uri.IsFile && Directory.Exists(uri.LocalPath))
            {
                normalizedSource = Path.GetFullPath(uri.LocalPath);
                return SourceKind.LocalDirectory;
            }

            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                // The trailing slash matters for BuildFileUri. A base ending in "/updates" would
                // resolve "Data/a.mpq" by replacing "updates", while "/updates/" appends to it.
                normalizedSource = source.EndsWith('/') ? source : source + '/';
                return SourceKind.Http;
            }
        }

        // A rooted path that does not exist is reported as a missing folder; any other text gets
        // the general message.
        if (Path.IsPathFullyQualified(source))
        {
            throw new DirectoryNotFoundException($"Папка обновлений не найдена: {source}");
        }

        throw new InvalidOperationException(
            "Источник обновлений должен быть HTTPS/HTTP адресом или существующей локальной папкой.");
    }

    /// <summary>
    /// Copies one file from the local source into the temp path and returns the number of bytes
    /// copied. A missing source file throws FileNotFoundException for the per-file catch.
    /// </summary>
    private static async Task<long> CopyFromLocalAsync(
        string sourceRoot,
        string relativePath,
        string tempPath,
        Action<long> reportFileBytes,
        CancellationToken cancellationToken)
    {
        string sourcePath = ManifestService.ResolveSafePath(sourceRoot, relativePath);

        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Файл отсутствует в источнике обновлений.", sourcePath);
        }

        // The 1 MiB buffers and the sequential-scan hint suit a single front-to-back pass over
        // large archives.
        await using FileStream input = new(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1048576,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        // CreateNew fails if the temp path already exists, so an existing file is never
        // overwritten.
        await using FileStream output = new(
            tempPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            1048576,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        return await CopyWithProgressAsync(input, output, reportFileBytes, cancellationToken);
    }

    /// <summary>
    /// Chooses the HTTP download method by URL path. Files under the prefix use the resumable
    /// service, whose partial file is keyed by destination path and expected hash; all other files
    /// use a plain streamed GET.
    /// </summary>
    private static async Task<long> DownloadFromHttpAsync(
        string baseUrl,
        string relativePath,
        string tempPath,
        string destinationPath,
        long expectedSize,
        string expectedHash,
        Action<long> reportFileBytes,
        CancellationToken cancellationToken)
    {
        Uri uri = BuildFileUri(baseUrl, relativePath);
        if (uri.AbsolutePath.StartsWith("/updates/vanillaplus/", StringComparison.OrdinalIgnoreCase))
        {
            string resumeFile = ResumableDownloadService.PartialPath(destinationPath, expectedHash);
            return await ResumableDownloadService.DownloadAsync(
                uri,
                resumeFile,
                tempPath,
                expectedSize,
                expectedHash,
                p => reportFileBytes(p.DownloadedBytes),
                cancellationToken);
        }
        // The legacy path receives neither the expected size nor the hash; the caller checks both
        // after the download.
        return await DownloadFromHttpLegacyAsync(baseUrl, relativePath, tempPath, reportFileBytes, cancellationToken);
    }

    /// <summary>
    /// Streams one file from the source URL into the temp path and returns the body bytes written.
    /// </summary>
    private static async Task<long> DownloadFromHttpLegacyAsync(
        string baseUrl,
        string relativePath,
        string tempPath,
        Action<long> reportFileBytes,
        CancellationToken cancellationToken)
    {
        Uri uri = BuildFileUri(baseUrl, relativePath);

        using HttpResponseMessage response = await HttpClient.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        // A non-success status throws HttpRequestException carrying the numeric code, which fails
        // this file only.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Сервер обновлений вернул {(int)response.StatusCode} {response.ReasonPhrase} для {relativePath}.");
        }

        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);

        await using FileStream output = new(
            tempPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            1048576,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        return await CopyWithProgressAsync(input, output, reportFileBytes, cancellationToken);
    }

    /// <summary>
    /// Shared copy loop for local and HTTP transfers. It reports the running total after each write
    /// and returns the total once the source ends.
    /// </summary>
    private static async Task<long> CopyWithProgressAsync(
        Stream input,
        Stream output,
        Action<long> reportFileBytes,
        CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[1024 * 1024];
        long copied = 0;

        while (true)
        {
            // A read returns at most 1 MiB and may return less; only a zero-length read ends the
            // loop.
            int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);

            if (read == 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);

            copied += read;

            // The callback receives the cumulative count for this file, not the size of the last
            // chunk; for example, reads of 1 MiB and then 200 bytes report 1,048,576 and then
            // 1,048,776.
            reportFileBytes(copied);
        }

        // Flushing before returning makes the size and hash checks read the complete data. An
        // empty input returns 0 without any progress report.
        await output.FlushAsync(cancellationToken);

        return copied;
    }

    /// <summary>
    /// Builds a source URL by escaping each path segment separately, so "Data//a b.mpq" becomes
    /// "Data/a%20b.mpq": empty segments are dropped and the slashes are kept.
    /// </summary>
    private static Uri BuildFileUri(string baseUrl, string relativePath)
    {
        string normalized = NormalizeRelativePath(relativePath);
        string escapedPath = string.Join(
            "/",
            normalized
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.EscapeDataString));

        Uri baseUri = new(baseUrl, UriKind.Absolute);
        // The relative part resolves against the base, so the base needs the trailing slash that
        // ResolveSourceKind adds.
        return new Uri(baseUri, escapedPath);
    }

    /// <summary>
    /// Only backslashes are changed; case is kept, and lookups ignore case through the dictionary
    /// comparer.
    /// </summary>
    private static string NormalizeRelativePath(string path)
    {
        return path.Replace('\\', '/');
    }
}
