using System.Net;
using System.Net.Http.Headers;

namespace FennoTo.Services;

/// <summary>
/// Downloads a file into a .partial file that survives a broken connection, so the next attempt
/// asks only for the missing tail.
/// </summary>
public static class ResumableDownloadService
{
    private static readonly HttpClient HttpClient = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// The name VanillaPlusDownloadCleanup prunes once no manifest lists the hash:
    /// "&lt;file&gt;.kraken-&lt;sha256&gt;.partial".
    /// </summary>
    public static string PartialPath(string destinationPath, string expectedSha256) => destinationPath + ".kraken-" + expectedSha256.ToLowerInvariant() + ".partial";

    /// <summary>
    /// Completes partialPath from uri and moves it to targetPath once size and SHA-256 match;
    /// returns the bytes received by this call.
    /// </summary>
    public static async Task<long> DownloadAsync(Uri uri, string partialPath, string targetPath, long expectedSize, string expectedSha256, Action<ChunkTransferProgress> progress, CancellationToken cancellationToken)
    {
        var offset = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        // A partial file longer than the target cannot be a prefix of it, so it starts again.
        if (offset > expectedSize) offset = 0;
        long received = 0;
        if (offset < expectedSize)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.AcceptEncoding.ParseAdd("identity");
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var range = response.Content.Headers.ContentRange;
            // Only a 206 that continues exactly at the offset of the same total is appended; a 200
            // carries the whole file, so the partial file starts again.
            var append = response.StatusCode == HttpStatusCode.PartialContent && range?.From == offset && range.Length == expectedSize;
            if (!append && response.StatusCode != HttpStatusCode.OK)
                throw new HttpRequestException($"Сервер обновлений вернул {(int)response.StatusCode} {response.ReasonPhrase} для {uri.AbsolutePath}.");
            if (!append) offset = 0;
            var missing = expectedSize - offset;
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = new FileStream(partialPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                progress(new ChunkTransferProgress(offset + received, received, missing, expectedSize));
            }
            await output.FlushAsync(cancellationToken);
        }

        var length = new FileInfo(partialPath).Length;
        if (length != expectedSize) throw new IOException($"Загрузка прервана: получено {length} из {expectedSize} байт.");
        string hash;
        await using (var stream = File.OpenRead(partialPath)) hash = await FileHashProgress.ComputeAsync(stream, cancellationToken);
        // A complete file with the wrong hash cannot be resumed, so it is dropped.
        if (!hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partialPath);
            throw new InvalidDataException("SHA-256 загруженного файла не совпадает с manifest.json.");
        }
        File.Move(partialPath, targetPath, overwrite: true);
        return received;
    }
}
