/*
 * Covers how vanillaplus manifests are pinned to release folders, and which stale download
 * artifacts are pruned. The first test drives the static helpers with hand-built ClientManifest
 * values. The second lays out partial files and chunk folders in a temporary client folder and
 * checks what Prune removes.
 */
using FennoTo.Models;
using FennoTo.Services;

namespace FennoTo.Tests;

public class VanillaPlusTests
{
    private const string Releases = "https://updates.launcher.example/updates/vanillaplus/releases/";

    [Fact]
    public void ReleasePinningRules()
    {
        // R70 and an eight-digit id pass; nine digits, a leading zero, a bare R, a lowercase r, a
        // letter and null fail.
        Assert.Equal([true, true, false, false, false, false, false, false], new[] { "R70", "R12345678", "R123456789", "R07", "R", "r70", "R7a", null }.Select(VanillaPlusReleaseService.IsValidReleaseId));
        var pinned = new ClientManifest { ReleaseId = "R70", ManifestRevision = 377 };
        var unversioned = new ClientManifest { ManifestRevision = 143 };

        // The release folder is appended even when the source is given without its trailing slash.
        Assert.Equal(Releases + "R70/", VanillaPlusReleaseService.PinBaseRoot(VanillaPlusReleaseService.CurrentSource.TrimEnd('/'), pinned));
        // An unversioned manifest from the current source falls back to the legacy source, and
        // another source with no manifest is kept unchanged.
        Assert.Equal(VanillaPlusReleaseService.LegacySource, VanillaPlusReleaseService.PinBaseRoot(VanillaPlusReleaseService.CurrentSource, unversioned));
        Assert.Equal("http://127.0.0.1/x/", VanillaPlusReleaseService.PinBaseRoot("http://127.0.0.1/x/", null));
        Assert.Throws<InvalidDataException>(() => VanillaPlusReleaseService.PinBaseRoot(VanillaPlusReleaseService.CurrentSource, null));
        Assert.Throws<InvalidDataException>(() => VanillaPlusReleaseService.PinHdRoot(new ClientManifest { ReleaseId = "R07" }));
        Assert.Equal(new Uri(Releases + "R70/hd/"), VanillaPlusReleaseService.PinHdRoot(pinned));

        // The current source requires a release id, while the legacy source accepts an unversioned
        // manifest.
        Assert.Throws<InvalidDataException>(() => VanillaPlusReleaseService.ValidateCurrentManifest(VanillaPlusReleaseService.CurrentSource, unversioned));
        VanillaPlusReleaseService.ValidateCurrentManifest(VanillaPlusReleaseService.LegacySource, unversioned);
        VanillaPlusReleaseService.ValidateHdManifest(new Uri(Releases + "R70/hd/manifest.json"), pinned);
        VanillaPlusReleaseService.ValidateHdManifest(new Uri("http://127.0.0.1/hd/manifest.json"), unversioned);
        Assert.Throws<InvalidDataException>(() => VanillaPlusReleaseService.ValidateHdManifest(new Uri(Releases + "R71/hd/manifest.json"), pinned));

        Assert.True(VanillaPlusReleaseService.Compatible(unversioned, pinned));
        Assert.True(VanillaPlusReleaseService.Compatible(pinned, new ClientManifest { ReleaseId = "R70" }));
        Assert.True(VanillaPlusReleaseService.Compatible(pinned, unversioned));
        // Revision 144 with no id fails against R70 where 143 passed, and R71 fails against the
        // revision-143 manifest.
        Assert.False(VanillaPlusReleaseService.Compatible(pinned, new ClientManifest { ManifestRevision = 144 }));
        Assert.False(VanillaPlusReleaseService.Compatible(new ClientManifest { ReleaseId = "R71", ManifestRevision = 377 }, unversioned));
    }

    [Fact]
    public void PruneDropsOnlyArtifactsOfHashesNoManifestLists()
    {
        using var client = new TempFolder();
        string current = new('a', 64), previous = new('b', 64), obsolete = new('c', 64);
        var manifest = new ClientManifest { Files = [new ManifestFile { Path = "Data/patch-4.mpq", Sha256 = current, BaseSha256 = previous }] };
        // Artifacts named by the current or base hash survive, and so do those of other.mpq, which
        // the manifest does not list.
        var kept = new[]
        {
            client.Write($"Data/patch-4.mpq.kraken-{current}.partial", [1]),
            client.Write($"Data/patch-4.mpq.kraken-{previous}.partial", [1]),
            client.Write($"Data/other.mpq.kraken-{obsolete}.partial", [1]),
            client.Write($"Data/patch-4.mpq.kraken-chunks-{current}/{current}.chunk", [1]),
        };
        // Both the patch-4.mpq partial and its chunk folder named by the unlisted hash must go,
        // the folder as a whole.
        var dropped = client.Write($"Data/patch-4.mpq.kraken-{obsolete}.partial", [1]);
        var droppedCache = client.Write($"Data/patch-4.mpq.kraken-chunks-{obsolete}/{current}.chunk", [1]);

        // A manifest that does not list patch-4.mpq removes none of its artifacts.
        VanillaPlusDownloadCleanup.Prune(client.Root, new ClientManifest { Files = [new ManifestFile { Path = "WoW.exe", Sha256 = current }] });
        Assert.True(File.Exists(dropped));
        // A client root that does not exist must not throw.
        VanillaPlusDownloadCleanup.Prune(Path.Combine(client.Root, "missing"), manifest);
        VanillaPlusDownloadCleanup.Prune(client.Root, manifest);

        Assert.All(kept, path => Assert.True(File.Exists(path)));
        Assert.False(File.Exists(dropped));
        Assert.False(Directory.Exists(Path.GetDirectoryName(droppedCache)));
    }
}
