/*
 * Downloads a client ZIP archive into the install folder, optionally checks its SHA-256, extracts
 * it and returns the folder that holds the executable next to a Data folder.
 * DownloadAndInstallAsync drives the stages in order: DownloadArchiveAsync, hash check,
 * ExtractArchive on a worker thread, then FindGameDirectory as a fallback. An interrupted download
 * leaves a partial file plus an ".identity" sidecar built from the URL, strong ETag and size. The
 * next call resumes with a Range request only when the server still reports that same identity.
 * During extraction, existing settings files under each executable's folder are kept rather than
 * overwritten.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace FennoTo.Services;

/// <summary>
/// Current and Total are bytes while downloading and archive entries while extracting; Percent
/// and Total are null when not known.
/// </summary>
public sealed record ClientInstallProgress(string Status, int? Percent, long Current, long? Total, double BytesPerSecond = 0);

public static class ClientInstallerService
{
    /// <summary>
    /// One client is shared by every call. Its timeout is infinite so that large archives are not
    /// cut off by the default 100-second limit; only the cancellation token stops a request.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();
    /// <summary>
    /// 1 MiB, used for the file stream buffer, the download read buffer, the extraction copy buffer
    /// and the self-test data size.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FennoTo/1.0.6.19");
        return client;
    }

    public static async Task<string?> DownloadAndInstallAsync(
        string archiveUrl,
        string installDirectory,
        IProgress<ClientInstallProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string executableName = "WoW.exe",
        string? expectedSha256 = null)
    {
        if (string.IsNullOrWhiteSpace(archiveUrl))
            throw new ArgumentException("Не указан адрес архива клиента.", nameof(archiveUrl));

        if (string.IsNullOrWhiteSpace(installDirectory))
            throw new ArgumentException("Не выбрана папка установки.", nameof(installDirectory));
        // The executable name must be a bare file name; a value such as "bin/x.exe" differs from
        // its own GetFileName and is rejected.
        if (Path.GetFileName(executableName) != executableName) throw new ArgumentException("Invalid executable name.");

        var root = Path.GetFullPath(installDirectory);
        Directory.CreateDirectory(root);

        // The first 16 hex characters of the URL's SHA-256 give each URL its own temp file. A
        // repeated call for the same URL finds the earlier partial file and can resume it.
        var archiveKey = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(archiveUrl))).Substring(0, 16);
        var tempArchivePath = Path.Combine(root, ".DorroFen." + archiveKey + ".download.zip");
        var completed = false;
        // Tracks the current step so the wrapped error message names where the failure happened.
        var stage = "download";

        try
        {
            await DownloadArchiveAsync(archiveUrl, tempArchivePath, progress, cancellationToken);
            stage = "archive verification";
            // Hash checking is skipped when no expected hash is given; the comparison ignores hex
            // letter case.
            if (!string.IsNullOrEmpty(expectedSha256))
            {
                progress?.Report(new("Проверка архива...", null, 0, null));
                await using var downloaded = File.OpenRead(tempArchivePath);
                var actualHash = Convert.ToHexString(await SHA256.HashDataAsync(downloaded, cancellationToken));
                if (!actualHash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма архива не совпадает. Повторите загрузку.");
            }

            progress?.Report(new("Загрузка завершена. Подготовка к распаковке...", 100, new FileInfo(tempArchivePath).Length, new FileInfo(tempArchivePath).Length));

            stage = "extraction";
            LauncherLogger.Info($"Client install: archive ready, {new FileInfo(tempArchivePath).Length} bytes.");
            // Extraction is synchronous, so it runs on the thread pool to keep the caller's thread
            // free.
            var extractedRoot = await Task.Run(() => ExtractArchive(tempArchivePath, root, progress, cancellationToken, executableName), cancellationToken);

            stage = "client discovery";
            // ExtractArchive may return null when no extracted executable folder also has a Data
            // folder; the whole install root is then searched, which also finds a client that was
            // already there.
            var gameDirectory = IsGameDirectory(extractedRoot, executableName)
                ? Path.GetFullPath(extractedRoot!) : FindGameDirectory(root, executableName);

            if (gameDirectory is null)
                throw new InvalidDataException("Архив распакован, но WoW.exe не найден. Проверь содержимое архива клиента.");

            progress?.Report(new("Клиент установлен. Запускаю проверку файлов...", 100, 0, null));
            completed = true;
            LauncherLogger.Info("Client install: extraction completed.");
            return gameDirectory;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LauncherLogger.Error($"Client installation stage {stage}: {ex}");
            // Invalid data covers a hash mismatch, a path escaping the install folder, or a size
            // mismatch wrapped by ExtractArchive. Dropping the identity file forces the next
            // attempt to download from scratch instead of resuming a bad file.
            if (ex is InvalidDataException || ex.InnerException is InvalidDataException)
            {
                try { File.Delete(tempArchivePath + ".identity"); } catch { }
            }
            var message = $"Ошибка установки ({stage}): {ex.GetType().Name}: {ex.Message}";
            var missingFile = ex as FileNotFoundException;
            // Every other failure becomes an IOException that names the stage and original
            // exception type; for a missing file the file name is appended.
            throw new IOException(message + (missingFile != null ? " " + missingFile.FileName : ""), ex);
        }
        finally
        {
            try
            {
                // Temp files are removed only after success; deletion errors are ignored so they
                // cannot mask the returned directory.
                if (completed)
                {
                    File.Delete(tempArchivePath);
                    File.Delete(tempArchivePath + ".identity");
                }
            }
            catch
            {
            }
        }
    }

    private static async Task DownloadArchiveAsync(
        string archiveUrl,
        string destinationPath,
        IProgress<ClientInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        var identityPath = destinationPath + ".identity";
        using var headRequest = new HttpRequestMessage(HttpMethod.Head, archiveUrl);
        // The HEAD response must give a positive Content-Length. Resume identity is built only
        // from a strong ETag, because a weak one cannot safely validate byte ranges.
        using var headResponse = await HttpClient.SendAsync(headRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        headResponse.EnsureSuccessStatusCode();
        var totalBytes = headResponse.Content.Headers.ContentLength
            ?? throw new IOException("Сервер не сообщил размер архива.");
        if (totalBytes <= 0) throw new IOException("Архив на сервере пуст.");
        var entityTag = headResponse.Headers.ETag;
        var archiveIdentity = entityTag is not null && !entityTag.IsWeak
            ? $"{archiveUrl}\n{entityTag}\n{totalBytes}" : null;
        var continuationOffset = 0L;
        // Resuming needs the same URL, ETag and size as the stored identity; otherwise the offset
        // stays 0 and the file is downloaded again.
        if (archiveIdentity is not null
            && File.Exists(destinationPath)
            && File.Exists(identityPath)
            && File.ReadAllText(identityPath) == archiveIdentity)
        {
            continuationOffset = new FileInfo(destinationPath).Length;
            // A partial file longer than the server's size cannot be a prefix of it, so the
            // download restarts.
            if (continuationOffset > totalBytes) continuationOffset = 0;
        }

        // The file is already complete, so the GET is skipped and only a final 100% report is
        // sent.
        if (continuationOffset == totalBytes && totalBytes > 0)
        {
            progress?.Report(BuildDownloadProgress(totalBytes, totalBytes, 0));
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, archiveUrl);
        if (continuationOffset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(continuationOffset, null);
            // Continue only when the same resource still has the validator from
            // the partial file, otherwise the server returns a safe full body.
            request.Headers.IfRange = new RangeConditionHeaderValue(entityTag!);
        }
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Only a 206 counts as a resume. A 200 after If-Range means the server sent the whole
        // body, which the else branch handles as a fresh download.
        bool resumed = continuationOffset > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (resumed)
        {
            var contentRange = response.Content.Headers.ContentRange;
            // The partial response must cover exactly offset..total-1 of a total-byte resource
            // with the same ETag. For example, offset 400 of 1000 needs Content-Range
            // 400-999/1000.
            if (contentRange?.From != continuationOffset || contentRange.Length != totalBytes
                || contentRange.To != totalBytes - 1 || response.Headers.ETag?.ToString() != entityTag?.ToString())
            {
                throw new IOException("Сервер вернул неверный диапазон архива.");
            }
        }
        else
        {
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new IOException("Сервер не вернул полный архив.");
            }
            // Resets the offset so progress, speed and the final length check count the full body
            // from zero.
            continuationOffset = 0;
            // The full body must match the size and ETag seen in HEAD; otherwise the resource
            // changed between the two requests.
            if (response.Content.Headers.ContentLength != totalBytes
                || (entityTag is not null && response.Headers.ETag?.ToString() != entityTag.ToString()))
            {
                throw new IOException("Архив изменился на сервере; повторите установку.");
            }
        }
        // Append keeps the already downloaded prefix; Create truncates any stale file.
        var fileMode = resumed ? FileMode.Append : FileMode.Create;
        // The old identity is removed before the file is truncated, so an identity never describes
        // a file that has been replaced.
        if (!resumed) File.Delete(identityPath);
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);

        await using var destination = new FileStream(destinationPath, fileMode, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        // Writing the identity as soon as the file is open lets an interruption at any later point
        // leave a resumable pair.
        if (archiveIdentity is not null) File.WriteAllText(identityPath, archiveIdentity);
        else File.Delete(identityPath);
        var buffer = new byte[BufferSize];
        var transferredBytes = continuationOffset;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Speed counts only bytes from this session. Resuming at 100 MB and reading 20 MB more in
        // 2 s gives 10 MB/s, not 60 MB/s.
        var baseBytes = continuationOffset;
        var lastReportedMilliseconds = 0L;

        progress?.Report(BuildDownloadProgress(transferredBytes, totalBytes, 0));

        int bytesRead;
        while ((bytesRead = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            transferredBytes += bytesRead;

            var elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            // Progress is reported at most once per 200 ms so the UI is not flooded by 1 MiB
            // reads.
            if (elapsedMilliseconds - lastReportedMilliseconds < 200) continue;

            // The floor of 1 ms avoids dividing by zero right after the stopwatch starts.
            var elapsedSeconds = Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
            var speed = (transferredBytes - baseBytes) / elapsedSeconds;

            progress?.Report(BuildDownloadProgress(transferredBytes, totalBytes, speed));
            lastReportedMilliseconds = elapsedMilliseconds;
        }

        await destination.FlushAsync(cancellationToken);
        // A stream that ended early, or a file length that differs from the HEAD size, is rejected
        // so extraction never sees a truncated archive.
        if (transferredBytes != totalBytes || destination.Length != totalBytes)
            throw new IOException($"Неполная загрузка архива: {transferredBytes} / {totalBytes}.");

        // Report the final state even when the archive is tiny and every
        // read completed inside the same throttling window.
        progress?.Report(BuildDownloadProgress(transferredBytes, totalBytes, 0));
    }

    /// <summary>
    /// Percent is rounded and clamped to 0..100, and stays null without a positive total. For
    /// example, 512 of 2048 bytes gives 25.
    /// </summary>
    private static ClientInstallProgress BuildDownloadProgress(long transferred, long? total, double speed)
    {
        int? percentage = null;

        if (total.HasValue && total.Value > 0)
            percentage = (int)Math.Clamp(Math.Round(transferred * 100d / total.Value), 0, 100);

        return new ClientInstallProgress("Скачивание клиента...", percentage, transferred, total, speed);
    }

    /// <summary>
    /// Builds a ZIP with an executable, a 1 MiB data file and a settings file, and extracts it over
    /// a folder that already has user settings. It throws unless the returned folder is the nested
    /// one, the data round-trips byte for byte, and the existing Config.wtf keeps its text.
    /// </summary>
    internal static void SelfTestExtraction()
    {
        var root = Path.Combine(Path.GetTempPath(), "Kraken-install-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var archive = Path.Combine(root, "fixture.zip");
            var destination = Path.Combine(root, "client");
            var gameDirectory = Path.Combine(destination, "Stormbringer");
            var playerSettings = Path.Combine(gameDirectory, "WTF", "Config.wtf");
            Directory.CreateDirectory(Path.GetDirectoryName(playerSettings)!);
            File.WriteAllText(playerSettings, "player settings");

            // The bytes cycle through 0..250, so the data does not line up with powers of two.
            var sourceData = Enumerable.Range(0, BufferSize).Select(i => (byte)(i % 251)).ToArray();
            using (var zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
            {
                using (var output = zip.CreateEntry("Stormbringer/WoW.exe", CompressionLevel.NoCompression).Open())
                    output.Write([0x4D, 0x5A, 0x01, 0x02]);

                using (var output = zip.CreateEntry("Stormbringer/Data/fixture.bin", CompressionLevel.Optimal).Open())
                    output.Write(sourceData);

                using var replacement = zip.CreateEntry("Stormbringer/WTF/Config.wtf", CompressionLevel.Optimal).Open();
                replacement.Write(System.Text.Encoding.UTF8.GetBytes("default settings"));
            }

            var extractedDirectory = ExtractArchive(archive, destination, null, CancellationToken.None, "WoW.exe");
            if (!string.Equals(extractedDirectory, gameDirectory, StringComparison.OrdinalIgnoreCase)
                || !File.ReadAllBytes(Path.Combine(gameDirectory, "Data", "fixture.bin")).SequenceEqual(sourceData)
                || File.ReadAllText(playerSettings) != "player settings")
            {
                throw new InvalidDataException("Extraction self-test did not preserve expected data.");
            }
        }
        finally
        {
            // The temporary folder is deleted whether or not the checks pass.
            Directory.Delete(root, true);
        }
    }

    private static string? ExtractArchive(
        string archivePath,
        string destinationRoot,
        IProgress<ClientInstallProgress>? progress,
        CancellationToken cancellationToken,
        string executableName)
    {
        // The trailing separator makes the prefix check exact, so a sibling folder such as
        // "client2" does not pass as being inside "client".
        var destinationPrefix = Path.GetFullPath(destinationRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        using var archiveStream = new FileStream(
            archivePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false);

        // Only file entries are counted, because directory entries have an empty Name. This
        // matches processedEntries, which directory entries skip.
        var totalEntries = archive.Entries.Count(entry => !string.IsNullOrEmpty(entry.Name));
        var processedEntries = 0;
        var gameDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Update from an existing client must never replace user-owned settings.
        // New installs (no WTF folder) still receive the archive defaults.
        var gameRoots = archive.Entries.Where(entry => entry.Name.Equals(executableName, StringComparison.OrdinalIgnoreCase))
            .Select(entry => { var path = entry.FullName.Replace('\\', '/'); var slash = path.LastIndexOf('/'); return slash < 0 ? string.Empty : path[..(slash + 1)]; }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Entries such as "../x" resolve outside the destination and stop the whole extraction
            // before anything is written for them.
            var outputPath = Path.GetFullPath(Path.Combine(destinationPrefix, entry.FullName));
            if (!outputPath.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Недопустимый путь внутри ZIP: " + entry.FullName);

            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(outputPath);
                continue;
            }

            var parent = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);

            // A file is written unless it already exists and is a settings entry. A fresh install
            // gets the archive defaults, while an existing WTF/Config.wtf is left as the user has
            // it.
            if (!File.Exists(outputPath) || !IsExistingPlayerSettingsEntry(entry.FullName, gameRoots))
            {
                try
                {
                    using var input = entry.Open();
                    using var output = new FileStream(
                        outputPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None);

                    input.CopyTo(output, BufferSize);

                    // A written length that differs from the entry's stated size counts as corrupt
                    // data. The catch below wraps it, and the outer handler then discards the
                    // identity file.
                    if (output.Length != entry.Length)
                        throw new InvalidDataException("Размер распакованного файла не совпадает.");
                }
                catch (Exception ex)
                {
                    throw new IOException($"Не удалось распаковать {entry.FullName}: {ex.GetType().Name}: {ex.Message}", ex);
                }
            }

            // Every copy of the executable is recorded, since settings files are never executables
            // and so the executable is always rewritten.
            if (entry.Name.Equals(executableName, StringComparison.OrdinalIgnoreCase))
            {
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    gameDirectories.Add(directory);
            }

            processedEntries++;
            var percentage = totalEntries <= 0
                ? 100
                : (int)Math.Clamp(Math.Round(processedEntries * 100d / totalEntries), 0, 100);

            progress?.Report(new ClientInstallProgress(
                "Распаковка клиента...",
                percentage,
                processedEntries,
                totalEntries));
        }

        // Among recorded folders that also have a Data folder, the shallowest relative to the
        // destination wins, then the shortest path; null if none qualify.
        return gameDirectories
            .Where(path => IsGameDirectory(path, executableName))
            .OrderBy(path => GetRelativeDepth(destinationRoot, path))
            .ThenBy(path => path.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// A path is a settings entry when, after one of the executable prefixes, it lies under WTF/ or
    /// is Config.wtf, realmlist.wtf or the launcher config file. For example,
    /// "Stormbringer/WTF/Config.wtf" with prefix "Stormbringer/" leaves "WTF/Config.wtf".
    /// </summary>
    private static bool IsExistingPlayerSettingsEntry(string archivePath, IReadOnlyCollection<string> gameRoots)
    {
        var normalizedPath = archivePath.Replace('\\', '/');
        foreach (var root in gameRoots)
        {
            if (!normalizedPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            var relativePath = normalizedPath[root.Length..];
            if (relativePath.StartsWith("WTF/", StringComparison.OrdinalIgnoreCase)
                || relativePath.Equals("Config.wtf", StringComparison.OrdinalIgnoreCase)
                || relativePath.Equals("realmlist.wtf", StringComparison.OrdinalIgnoreCase)
                || relativePath.Equals(LauncherConfigService.ConfigFileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Breadth-first search from the root to at most four levels below it. It returns the first
    /// folder that passes IsGameDirectory, so shallower matches win.
    /// </summary>
    private static string? FindGameDirectory(string root, string executableName)
    {
        if (IsGameDirectory(root, executableName))
            return Path.GetFullPath(root);

        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((Path.GetFullPath(root), 0));

        while (queue.Count > 0)
        {
            var (directory, depth) = queue.Dequeue();

            if (IsGameDirectory(directory, executableName))
                return directory;

            if (depth >= 4)
                continue;

            IEnumerable<string> childDirectories;

            try
            {
                // Folders that cannot be listed are skipped instead of ending the search.
                childDirectories = Directory.EnumerateDirectories(directory).ToArray();
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            // Shorter paths are queued first, so within one level they are checked first.
            foreach (var childDirectory in childDirectories.OrderBy(path => path.Length))
            {
                try
                {
                    var attributes = File.GetAttributes(childDirectory);

                    // Reparse points such as junctions are not followed, so the search cannot loop
                    // or leave the install tree through links.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        continue;

                    queue.Enqueue((childDirectory, depth + 1));
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A folder counts only when it has both the executable and a Data subfolder. Empty input or a
    /// path that cannot be resolved yields false instead of throwing.
    /// </summary>
    private static bool IsGameDirectory(string? directory, string executableName)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return false;

        try
        {
            var normalized = Path.GetFullPath(directory);

            return File.Exists(Path.Combine(normalized, executableName))
                && Directory.Exists(Path.Combine(normalized, "Data"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts path segments from root to path: root itself gives 0, and root/a/b gives "a/b", which
    /// is one separator plus one, or 2.
    /// </summary>
    private static int GetRelativeDepth(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);

        if (relative == ".")
            return 0;

        return relative.Count(character =>
            character == Path.DirectorySeparatorChar ||
            character == Path.AltDirectorySeparatorChar) + 1;
    }
}
