/*
 * Builds and checks a JSON manifest of the client's required files. CreateManifestAsync walks the
 * root folder, keeps the files IsRequiredClientFile accepts, and records each relative path, size
 * and SHA-256 in sorted order. Both verify methods run VerifyClientCoreAsync on the thread pool:
 * the full one hashes every listed file, and the quick one checks presence and size for all files
 * but hashes only the requested paths. Every manifest entry passes through ResolveSafePath before
 * any file is touched.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using FennoTo.Models;

namespace FennoTo.Services;

public static class ManifestService
{
    /// <summary>
    /// A relative path is left out of the manifest when its first segment matches one of these
    /// names in any letter case; same-named folders deeper in the tree are not affected.
    /// </summary>
    private static readonly HashSet<string> ExcludedTopLevelDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cache",
        "WDB",
        "WTF",
        "Logs",
        "Screenshots",
        "Errors",
        "Temp",
        "Updates",
        "Optimization",
        PublishService.PublishDirectoryName,
        "bin",
        "obj",
        ".git"
    };

    public const string ManifestFileName = "manifest.json";

    public static async Task<ManifestGenerationResult> CreateManifestAsync(
        string rootDirectory,
        IProgress<ManifestProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(rootDirectory);
        var manifestPath = Path.Combine(root, ManifestFileName);
        // Reparse points such as symlinks and junctions are skipped, and unreadable folders are
        // ignored instead of failing the walk. The case-insensitive sort gives repeated runs the
        // same file order.
        var files = Directory.EnumerateFiles(root, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.ReparsePoint
            })
            .Select(fullPath => new
            {
                FullPath = fullPath,
                RelativePath = NormalizeRelativePath(Path.GetRelativePath(root, fullPath))
            })
            .Where(item => IsRequiredClientFile(item.RelativePath))
            .OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var manifest = new ClientManifest
        {
            ManifestVersion = 1,
            ClientName = "WOW Kraken",
            ClientVersion = "1.12.1.5875",
            GeneratedUtc = DateTimeOffset.UtcNow
        };

        long totalBytes = 0;
        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = files[i];
            // ProcessedFiles is the count finished before this file, so the first report reads 0
            // of N and the save report below reads N of N.
            progress?.Report(new ManifestProgress
            {
                Stage = "Создание manifest",
                ProcessedFiles = i,
                TotalFiles = files.Count,
                CurrentFile = item.RelativePath
            });

            var fileInfo = new FileInfo(item.FullPath);
            var hash = await ComputeSha256Async(item.FullPath, cancellationToken);
            manifest.Files.Add(new ManifestFile
            {
                Path = item.RelativePath,
                Size = fileInfo.Length,
                Sha256 = hash
            });
            totalBytes += fileInfo.Length;
        }

        progress?.Report(new ManifestProgress
        {
            Stage = "Сохранение manifest",
            ProcessedFiles = files.Count,
            TotalFiles = files.Count,
            CurrentFile = ManifestFileName
        });

        var json = JsonSerializer.Serialize(manifest, JsonOptions);
        // The output uses camel-case names and indentation, and File.WriteAllTextAsync replaces
        // any manifest already at this path.
        await File.WriteAllTextAsync(manifestPath, json, cancellationToken);
        LauncherLogger.Info($"Manifest created: {files.Count} files, {totalBytes} bytes.");
        return new ManifestGenerationResult { FileCount = files.Count, TotalBytes = totalBytes, ManifestPath = manifestPath };
    }

    public static Task<VerificationResult> VerifyClientAsync(string rootDirectory, string manifestPath,
        IProgress<ManifestProgress>? progress = null, CancellationToken cancellationToken = default,
        ClientManifest? expectedManifest = null)
    {
        // Task.Run moves the whole check, including its synchronous file-system calls, off the
        // caller's thread. Passing true hashes every listed file.
        return Task.Run(() => VerifyClientCoreAsync(rootDirectory, manifestPath, true, null, progress, cancellationToken, expectedManifest), cancellationToken);
    }

    /// <summary>
    /// Launch-time check: every required file is checked for presence and size,
    /// but only the paths in <paramref name="hashRequiredPaths"/> are hashed.
    /// </summary>
    public static Task<VerificationResult> QuickVerifyClientAsync(
        string rootDirectory,
        string manifestPath,
        IReadOnlyCollection<string>? hashRequiredPaths = null,
        IProgress<ManifestProgress>? progress = null,
        CancellationToken cancellationToken = default,
        ClientManifest? expectedManifest = null)
    {
        // Passing false hashes only hashRequiredPaths; when that is null, no file is hashed and
        // only existence and size are checked.
        return Task.Run(() => VerifyClientCoreAsync(
            rootDirectory,
            manifestPath,
            false,
            hashRequiredPaths,
            progress,
            cancellationToken,
            expectedManifest), cancellationToken);
    }

    private static async Task<VerificationResult> VerifyClientCoreAsync(
        string rootDirectory,
        string manifestPath,
        bool verifyAllHashes,
        IReadOnlyCollection<string>? hashRequiredPaths,
        IProgress<ManifestProgress>? progress,
        CancellationToken cancellationToken,
        ClientManifest? expectedManifest = null)
    {
        var root = Path.GetFullPath(rootDirectory);
        var manifest = expectedManifest ?? await LoadManifestAsync(manifestPath, cancellationToken);
        // An unsupported version or an empty file list throws instead of returning a result,
        // because an empty list would otherwise yield zero problems.
        if (manifest.ManifestVersion != 1)
            throw new InvalidDataException($"Неподдерживаемая версия manifest: {manifest.ManifestVersion}.");
        if (manifest.Files.Count == 0)
            throw new InvalidDataException("manifest.json не содержит файлов.");
        // Requested paths are normalized to forward slashes, so callers may pass either separator,
        // and matching ignores case.
        var requiredHashes = hashRequiredPaths is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : hashRequiredPaths.Select(NormalizeRelativePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var valid = 0;
        var missing = 0;
        var corrupt = 0;
        var errors = 0;
        var problems = new List<VerificationProblem>();
        var stage = verifyAllHashes ? "Полная проверка SHA-256" : "Быстрая проверка";
        // work is a prefix sum of progress units. A hashed file weighs its size in bytes (at least
        // 1) and any other file weighs 1, so work[i] is the number of units done before file i and
        // work[^1] is the total. For example, sizes 0, 10 and 20 give [0, 1, 11, 31] when all are
        // hashed, or [0, 1, 11, 12] when only the second is hashed.
        var work = new long[manifest.Files.Count + 1];
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            var hashed = verifyAllHashes || requiredHashes.Contains(NormalizeRelativePath(file.Path));
            // With checked, an overflowing sum throws OverflowException. This code sits outside
            // the per-file try, so the overflow ends the whole verification.
            work[i + 1] = checked(work[i] + (hashed ? Math.Max(1, file.Size) : 1));
        }
        var reportClock = System.Diagnostics.Stopwatch.StartNew();
        // Sends at most one report per 150 ms unless force is set. Throttled calls return before
        // the clock restarts, so skipping a report does not push back the next one.
        void Report(int files, string path, long units,
            long? bytes = null, long? total = null, bool force = false)
        {
            if (!force && reportClock.ElapsedMilliseconds < 150) return;
            progress?.Report(new ManifestProgress
            {
                Stage = stage,
                ProcessedFiles = files,
                TotalFiles = manifest.Files.Count,
                CurrentFile = path,
                // Keep 100% for the explicit final report.
                Percent = Math.Min(99.9, FileHashProgress.Percent(units, work[^1])),
                CurrentFileBytes = bytes,
                CurrentFileTotalBytes = total
            });
            reportClock.Restart();
        }
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var expected = manifest.Files[i];
            var shouldHash = verifyAllHashes || requiredHashes.Contains(NormalizeRelativePath(expected.Path));
            Report(i, expected.Path, work[i], force: i == 0);

            // Each file ends in exactly one of valid, missing, corrupt or errors, so on return the
            // four counts add up to TotalFiles.
            try
            {
                string fullPath;
                try
                {
                    // A path that is empty, absolute or climbs out of root through '..' is counted
                    // as an error, and the file is never opened.
                    fullPath = ResolveSafePath(root, expected.Path);
                }
                catch (Exception ex)
                {
                    errors++;
                    problems.Add(new VerificationProblem
                    {
                        Path = expected.Path,
                        Reason = $"Некорректный путь: {ex.Message}"
                    });
                    continue;
                }

                if (!File.Exists(fullPath))
                {
                    missing++;
                    problems.Add(new VerificationProblem { Path = expected.Path, Reason = "Файл отсутствует" });
                    continue;
                }

                var fileInfo = new FileInfo(fullPath);
                // A size mismatch counts as corrupt without hashing, which avoids reading a file
                // already known to differ.
                if (fileInfo.Length != expected.Size)
                {
                    corrupt++;
                    problems.Add(new VerificationProblem { Path = expected.Path, Reason = "Размер файла отличается от ожидаемого" });
                    continue;
                }

                if (shouldHash)
                {
                    // Bytes read are mapped onto this file's unit range and clamped to its width,
                    // so progress never spills into the next file's share. A report is forced when
                    // hashing starts on a file of 4 MiB or more, so the long hash shows up at
                    // once.
                    var actualHash = await ComputeSha256Async(fullPath, cancellationToken,
                        (done, total) => Report(i, expected.Path, work[i]
                            + Math.Min(done, work[i + 1] - work[i]), done, total,
                            done == 0 && total >= 4 * 1024 * 1024)).ConfigureAwait(false);
                    if (!actualHash.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        corrupt++;
                        problems.Add(new VerificationProblem { Path = expected.Path, Reason = "SHA-256 не совпадает" });
                        continue;
                    }
                }

                valid++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it aborts the whole check instead of being counted
                // as a file error.
                throw;
            }
            catch (Exception ex)
            {
                errors++;
                problems.Add(new VerificationProblem { Path = expected.Path, Reason = ex.Message });
            }
            finally
            {
                // This runs after every outcome, including continue, so progress moves to the end
                // of this file's range even when the file was skipped or failed.
                Report(i + 1, expected.Path, work[i + 1], force: false);
            }
        }

        progress?.Report(new ManifestProgress
        {
            Stage = verifyAllHashes ? "Полная проверка завершена" : "Быстрая проверка завершена",
            ProcessedFiles = manifest.Files.Count,
            TotalFiles = manifest.Files.Count,
            CurrentFile = string.Empty,
            Percent = 100
        });

        return new VerificationResult
        {
            TotalFiles = manifest.Files.Count,
            ValidFiles = valid,
            MissingFiles = missing,
            CorruptFiles = corrupt,
            ErrorFiles = errors,
            Problems = problems
        };
    }

    public static async Task<ClientManifest> LoadManifestAsync(string manifestPath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            manifestPath, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                BufferSize = 64 * 1024
            });
        // A JSON null deserializes to null and becomes InvalidDataException; malformed JSON throws
        // from the serializer instead.
        return await JsonSerializer.DeserializeAsync<ClientManifest>(stream, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("Не удалось прочитать manifest.json.");
    }

    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken, Action<long, long>? progress = null)
    {
        // Other readers may open the file at the same time, but writers are blocked while it is
        // hashed. The verifier treats the two progress arguments as bytes done and file length.
        await using var stream = new FileStream(
            filePath, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                BufferSize = 1024 * 1024
            });
        return await FileHashProgress.ComputeAsync(stream, cancellationToken, progress)
            .ConfigureAwait(false);
    }

    public static string ResolveSafePath(string rootDirectory, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidDataException("Пустой путь файла.");
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        // Rooted paths are rejected before combining, because Path.Combine drops root when its
        // second argument is rooted.
        if (Path.IsPathRooted(normalized))
            throw new InvalidDataException("Абсолютный путь запрещён.");

        var root = Path.GetFullPath(rootDirectory);
        // The trailing separator stops a sibling folder with a longer name from passing the prefix
        // test. For example, with root C:\Game the entry ..\GameOld\a.dat resolves to
        // C:\GameOld\a.dat and throws; an entry that resolves to the root itself also fails.
        var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(root, normalized));
        if (!combined.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Путь выходит за пределы папки клиента.");
        return combined;
    }

    /// <summary>
    /// After exclusions, a file is kept if it is a root-level WoW.exe, any root-level .dll,
    /// anything under a top-level Data folder, or an add-on file whose folder name, ignoring
    /// leading '!', begins with Kraken.
    /// </summary>
    private static bool IsRequiredClientFile(string relativePath)
    {
        var normalized = NormalizeRelativePath(relativePath);
        if (IsExcluded(normalized))
            return false;

        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return false;
        if (segments.Length == 1 && segments[0].Equals("WoW.exe", StringComparison.OrdinalIgnoreCase))
            return true;
        if (segments.Length == 1 && segments[0].EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            return true;
        if (segments.Length >= 4 &&
            segments[0].Equals("Interface", StringComparison.OrdinalIgnoreCase) &&
            segments[1].Equals("AddOns", StringComparison.OrdinalIgnoreCase))
        {
            return segments[2].TrimStart('!').StartsWith("Kraken", StringComparison.OrdinalIgnoreCase);
        }
        return segments[0].Equals("Data", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExcluded(string relativePath)
    {
        var normalized = NormalizeRelativePath(relativePath);
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return true;
        if (ExcludedTopLevelDirectories.Contains(segments[0]))
            return true;

        // Unlike the directory list, these file-name rules apply at any depth, because only the
        // last segment is tested.
        var fileName = segments[^1];
        if (fileName.Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase)
            || fileName.Equals(LauncherConfigService.ConfigFileName, StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("realmlist.wtf", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("WoW_Kraken.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("WoW_Kraken.exe.manifest", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("WoW_Kraken.source.sha256", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("VanillaFixes.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("VfPatcher.dll", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("d3d9.dll", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("dxvk.conf", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("dlls.txt", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (fileName.StartsWith("FennoTo", StringComparison.OrdinalIgnoreCase))
            return true;
        if (fileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
            return true;
        if (fileName.EndsWith(".kraken.download", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private static string NormalizeRelativePath(string path) => path.Replace('\\', '/');

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
