/*
 * Resolves where Vanilla+ downloads come from. A source equal to the current channel is pinned to
 * a per-release folder named by the manifest's release id, and a manifest without an id falls back
 * to the legacy root. Other sources pass through unchanged. The validators throw
 * InvalidDataException when a current-channel or HD manifest lacks or contradicts its release id.
 */
using System.IO;
using System.Linq;
using FennoTo.Models;
namespace FennoTo.Services;
public static class VanillaPlusReleaseService
{
    public const string LegacySource = "https://updates.launcher.example/updates/vanillaplus/";
    public const string CurrentSource = "https://updates.launcher.example/updates/vanillaplus/current/";
    private const string ReleasesRoot = "https://updates.launcher.example/updates/vanillaplus/releases/";
    /// <summary>
    /// Accepts R followed by one to eight digits with a nonzero first digit: R7 and R70 pass, while
    /// R, R07 and R1a fail.
    /// </summary>
    public static bool IsValidReleaseId(string? id)
        => id is { Length: >= 2 and <= 9 } and ['R', > '0' and <= '9', ..] && id[1..].All(c => c is >= '0' and <= '9');
    /// <summary>
    /// Trailing slashes are normalized to exactly one, so the source matches with or without them.
    /// </summary>
    private static bool Current(string source)
        => string.Equals(source.TrimEnd('/') + "/", CurrentSource, StringComparison.OrdinalIgnoreCase);
    public static void ValidateCurrentManifest(string source, ClientManifest manifest)
    { if (Current(source) && !IsValidReleaseId(manifest.ReleaseId)) throw new InvalidDataException("Versioned manifest missing a valid releaseId."); }
    private static string Root(ClientManifest? manifest)
    {
        if (string.IsNullOrEmpty(manifest?.ReleaseId)) return LegacySource;
        if (!IsValidReleaseId(manifest.ReleaseId)) throw new InvalidDataException("Invalid releaseId.");
        return ReleasesRoot + manifest.ReleaseId + "/";
    }
    public static string PinBaseRoot(string source, ClientManifest? manifest)
    {
        if (!Current(source)) return source; if (manifest is null) throw new InvalidDataException("Release manifest required for download."); return Root(manifest);
    }
    public static Uri PinHdRoot(ClientManifest manifest) => new(Root(manifest) + "hd/");
    /// <summary>
    /// True when the ordinary manifest has no release id or shares the owned one's id. The single
    /// pairing of R70 revision 377 with an unversioned revision 143 is also accepted.
    /// </summary>
    public static bool Compatible(ClientManifest ordinary, ClientManifest owned)
        => string.IsNullOrEmpty(ordinary.ReleaseId)
        || string.Equals(ordinary.ReleaseId, owned.ReleaseId, StringComparison.Ordinal)
        || (ordinary.ReleaseId == "R70" && ordinary.ManifestRevision == 377
            && string.IsNullOrEmpty(owned.ReleaseId) && owned.ManifestRevision == 143);
    public static void ValidateHdManifest(Uri manifestUri, ClientManifest manifest)
    {
        // Only URIs under the releases root are checked; for releases/R70/hd/..., R70 must equal
        // the manifest's release id.
        var uri = manifestUri.AbsoluteUri; if (!uri.StartsWith(ReleasesRoot, StringComparison.OrdinalIgnoreCase)) return;
        var id = uri[ReleasesRoot.Length..].Split('/', 2)[0];
        if (!IsValidReleaseId(id) || !string.Equals(id, manifest.ReleaseId, StringComparison.Ordinal)) throw new InvalidDataException("HD manifest does not match the pinned release.");
    }
}
