// A short example of the library's main path: a manifest of a reference client, a publish package
// made from it, and a client verified and repaired from a folder or an HTTP update source.
using FennoTo.Models;
using FennoTo.Services;

switch (args)
{
    case ["manifest", var reference]:
        var manifest = await ManifestService.CreateManifestAsync(reference);
        Console.WriteLine($"{manifest.FileCount} files, {manifest.TotalBytes} bytes: {manifest.ManifestPath}");
        return 0;
    case ["publish", var reference]:
        var package = await PublishService.PreparePackageAsync(reference, Path.Combine(reference, ManifestService.ManifestFileName));
        Console.WriteLine($"{package.FileCount} files, {package.TotalBytes} bytes: {package.OutputDirectory}");
        return 0;
    case ["repair", var client, var manifestPath, var source]:
        var verification = await ManifestService.VerifyClientAsync(client, manifestPath);
        Console.WriteLine($"{verification.ValidFiles} of {verification.TotalFiles} files valid");
        var last = "";
        var result = await RepairService.RepairClientAsync(client, manifestPath, verification.Problems, source, new LineProgress(progress =>
        {
            // One line each time the stage or the file changes.
            if (progress.Stage + progress.CurrentFile == last) return;
            last = progress.Stage + progress.CurrentFile;
            Console.WriteLine($"{progress.Stage} {progress.CurrentFile}: {RepairProgressDisplay.NetworkSummary(progress, bytes => bytes + " B")}");
        }));
        Console.WriteLine($"requested {result.RequestedFiles}, repaired {result.RepairedFiles}, failed {result.FailedFiles}, {result.DownloadedBytes} bytes");
        foreach (var problem in result.Problems) Console.WriteLine($"{problem.Path}: {problem.Reason}");
        return result.IsSuccess ? 0 : 1;
    default:
        Console.Error.WriteLine("usage: manifest <reference client folder> | publish <reference client folder> | repair <client folder> <manifest.json> <update folder or http URL>");
        return 2;
}

// Prints each report as it comes, in order, on the repairing thread.
sealed class LineProgress(Action<RepairProgress> print) : IProgress<RepairProgress>
{
    public void Report(RepairProgress value) => print(value);
}
