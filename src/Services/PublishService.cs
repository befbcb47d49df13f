/*
 * Builds a publish package under the root directory from manifest.json. Any previous package
 * folder is deleted and a files subfolder is created. The manifest is copied in, and each listed
 * file is copied from the root into files under the same relative path. Progress is reported
 * before each file and after every buffer written. The result holds the file count, total bytes
 * and output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FennoTo.Models;

namespace FennoTo.Services;

public static class PublishService
{
    public const string PublishDirectoryName = "DorroFenPublish";

    public static async Task<PublishResult> PreparePackageAsync(string rootDirectory, string manifestPath, IProgress<RepairProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(rootDirectory);
        var outputRoot = Path.Combine(root, PublishDirectoryName);
        var filesRoot = Path.Combine(outputRoot, "files");
        var manifest = await ManifestService.LoadManifestAsync(manifestPath, cancellationToken);
        // An empty manifest is rejected before any existing output is deleted.
        if (manifest.Files.Count == 0) throw new InvalidDataException("manifest.json не содержит файлов.");

        // The whole previous package, including anything added to it by hand, is removed, so each
        // run starts from an empty folder.
        if (Directory.Exists(outputRoot)) Directory.Delete(outputRoot, recursive: true);
        Directory.CreateDirectory(filesRoot);
        File.Copy(manifestPath, Path.Combine(outputRoot, ManifestService.ManifestFileName), overwrite: true);

        // Byte totals come from the manifest Size values, not from file lengths on disk. During a
        // copy the actual bytes read are added to completedBytes; after it, the manifest size is.
        var totalBytes = manifest.Files.Sum(file => file.Size);
        long completedBytes = 0;
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = manifest.Files[i];
            // Source and target resolve the same relative path against the root and the files
            // folder, so the package mirrors the client layout.
            var source = ManifestService.ResolveSafePath(root, file.Path);
            var target = ManifestService.ResolveSafePath(filesRoot, file.Path);
            // A missing source stops the run and leaves a partly filled package folder.
            if (!File.Exists(source)) throw new FileNotFoundException("Файл из manifest.json отсутствует в эталонном клиенте.", source);
            var targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(targetDir)) Directory.CreateDirectory(targetDir);
            // ProcessedFiles is i, the number of files already finished, so the first report shows
            // 0 of N.
            progress?.Report(new RepairProgress { Stage = "Подготовка пакета", ProcessedFiles = i, TotalFiles = manifest.Files.Count, CurrentFile = file.Path, TotalBytesProcessed = completedBytes, TotalBytes = totalBytes });
            // The callback adds this file's bytes copied so far to the finished total.
            await CopyFileAsync(source, target, bytes => progress?.Report(new RepairProgress { Stage = "Подготовка пакета", ProcessedFiles = i, TotalFiles = manifest.Files.Count, CurrentFile = file.Path, TotalBytesProcessed = completedBytes + bytes, TotalBytes = totalBytes }), cancellationToken);
            completedBytes += file.Size;
        }

        // The final report sets ProcessedFiles to TotalFiles and names the output folder as the
        // current file.
        progress?.Report(new RepairProgress { Stage = "Пакет готов", ProcessedFiles = manifest.Files.Count, TotalFiles = manifest.Files.Count, CurrentFile = outputRoot, TotalBytesProcessed = completedBytes, TotalBytes = totalBytes });
        LauncherLogger.Info($"Publish package prepared: {manifest.Files.Count} files, {totalBytes} bytes, {outputRoot}.");
        return new PublishResult { FileCount = manifest.Files.Count, TotalBytes = totalBytes, OutputDirectory = outputRoot };
    }

    /// <summary>
    /// Copies in 1 MiB chunks. FileMode.Create truncates any existing target. After each write it
    /// reports the running byte count for this file only.
    /// </summary>
    private static async Task CopyFileAsync(string sourcePath, string destinationPath, Action<long> reportBytes, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[1024 * 1024];
        long copied = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
            reportBytes(copied);
        }
        await output.FlushAsync(cancellationToken);
    }
}
