/*
 * Deletes stale Vanilla+ download leftovers whose embedded hash is no longer a hash the given
 * manifests expect for that path. Manifest paths and hashes are gathered first. Then the game root
 * and three fixed Data folders are scanned for names with a .kraken artifact suffix. Stale partial
 * files are deleted, and stale chunk folders are handed to the chunk update service. Links are
 * never followed or removed.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using FennoTo.Models;
namespace FennoTo.Services;
internal static partial class VanillaPlusDownloadCleanup
{
    /// <summary>
    /// Matches NAME.kraken-HASH.partial files and NAME.kraken-chunks-HASH folders, where HASH is 64
    /// hex digits and NAME is the artifact's target file.
    /// </summary>
    [GeneratedRegex(@"^(?<name>.+)\.kraken-(?:(?<chunks>chunks-)(?<hash>[0-9a-f]{64})|(?<hash>[0-9a-f]{64})(?<partial>\.partial))$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ArtifactName();
    internal static void Prune(string root, params ClientManifest[] manifests)
    {
        var hashesByPath = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifests.SelectMany(manifest => manifest.Files))
        {
            var path = file.Path.Replace('\\', '/');
            if (!hashesByPath.TryGetValue(path, out var hashes)) hashesByPath[path] = hashes = new(StringComparer.OrdinalIgnoreCase);
            hashes.Add(file.Sha256);
            if (file.BaseSha256 != null) hashes.Add(file.BaseSha256);
        }
        // If no manifest path lies under Data/, the scan is skipped entirely.
        if (!hashesByPath.Keys.Any(path => path.StartsWith("Data/", StringComparison.OrdinalIgnoreCase))) return;
        foreach (var relative in new[] { "", "Data", "Data/enUS", "Data/ruRU" })
        {
            var directory = Path.Combine(root, relative);
            if (HasLinkInPath(root, relative) || !Directory.Exists(directory)) continue;
            foreach (var candidate in Directory.EnumerateFileSystemEntries(directory))
            {
                var match = ArtifactName().Match(Path.GetFileName(candidate)); if (!match.Success || IsLink(candidate)) continue;
                var key = match.Groups["name"].Value; var rel = relative.Length == 0 ? key : relative + "/" + key;
                // Leftovers for paths that no manifest lists are kept, as are those whose hash is
                // still the target or base hash.
                if (!hashesByPath.TryGetValue(rel, out var expected) || expected.Contains(match.Groups["hash"].Value)) continue;
                if (match.Groups["partial"].Success && File.Exists(candidate)) DeleteFile(candidate);
                else if (match.Groups["chunks"].Success && Directory.Exists(candidate)) KrakenVPlusChunkUpdateService.CleanupVerifiedCache(Path.Combine(directory, key), match.Groups["hash"].Value);
            }
        }
    }
    /// <summary>
    /// Locked or protected files are logged and left in place rather than failing the prune.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try
        {
            if (!IsLink(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLogger.Warning("Obsolete Vanilla+ download deferred: " + Path.GetFileName(path) + "; " + ex.GetType().Name);
        }
    }
    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    /// <summary>
    /// Checks the root and each segment of the relative path, so any folder reached through a link
    /// is skipped.
    /// </summary>
    private static bool HasLinkInPath(string root, string relative)
    {
        // The root itself counts too: missing or a link.
        var path = root; if (!Directory.Exists(path) || IsLink(path)) return true;
        foreach (var part in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        { path = Path.Combine(path, part); if (!Directory.Exists(path) || IsLink(path)) return true; }
        return false;
    }
}
