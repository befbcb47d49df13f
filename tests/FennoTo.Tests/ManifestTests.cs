/*
 * Covers ManifestService building, loading and checking manifests and resolving paths inside a
 * client folder, and PublishService packaging the files a manifest lists. Tests build client trees
 * with files of known bytes, then compare counts, problem paths and hashes with what the services
 * return. Entry gives a manifest line whose size and hash match the given bytes.
 */
using FennoTo.Models;
using FennoTo.Services;

namespace FennoTo.Tests;

public class ManifestTests
{
    private static ManifestFile Entry(string path, byte[] data) => new() { Path = path, Size = data.Length, Sha256 = TempFolder.Sha256(data) };

    [Fact]
    public async Task CreateManifestListsClientFilesOnly()
    {
        using var client = new TempFolder();
        // Game files mixed with things that must be left out: other addons, WTF, Cache, a log,
        // d3d9.dll, a readme and realmlist.wtf.
        foreach (var path in new[] { "WoW.exe", "fmod.dll", "Data/base.mpq", "Interface/AddOns/!KrakenUI/KrakenUI.toc", "Interface/AddOns/Other/Other.toc", "WTF/Config.wtf", "Cache/item.wdb", "FennoTo.log", "d3d9.dll", "readme.txt", "Data/realmlist.wtf" })
            client.Write(path, TempFolder.Random(10, path.Length));

        var result = await ManifestService.CreateManifestAsync(client.Root);
        var manifest = await ManifestService.LoadManifestAsync(result.ManifestPath);

        // Only four files are kept, listed alphabetically without regard to case.
        Assert.Equal(["Data/base.mpq", "fmod.dll", "Interface/AddOns/!KrakenUI/KrakenUI.toc", "WoW.exe"], manifest.Files.Select(file => file.Path));
        // Four files of 10 bytes each give 40.
        Assert.Equal(40, result.TotalBytes);
        // WoW.exe sorts last, so [^1] picks its entry.
        Assert.Equal(TempFolder.Sha256(File.ReadAllBytes(Path.Combine(client.Root, "WoW.exe"))), manifest.Files[^1].Sha256);
    }

    [Fact]
    public async Task FullVerificationReportsEachKindOfProblem()
    {
        using var folder = new TempFolder();
        var client = Path.Combine(folder.Root, "client");
        var good = TempFolder.Random(100, 1);
        folder.Write("client/Data/good.mpq", good);
        folder.Write("client/Data/short.mpq", good[..50]);
        folder.Write("client/Data/changed.mpq", TempFolder.Random(100, 2));
        folder.Write("escape.mpq", good);
        var manifest = new ClientManifest { Files = [Entry("Data/good.mpq", good), Entry("Data/short.mpq", good), Entry("Data/changed.mpq", good), Entry("Data/missing.mpq", good), Entry("../escape.mpq", good)] };

        var result = await ManifestService.VerifyClientAsync(client, "", expectedManifest: manifest);

        // Of five entries: good.mpq is valid, missing.mpq is missing, short and changed are
        // corrupt, and the path that climbs out is an error.
        Assert.Equal((5, 1, 1, 2, 1), (result.TotalFiles, result.ValidFiles, result.MissingFiles, result.CorruptFiles, result.ErrorFiles));
        // Problems follow manifest order and leave out the valid file.
        Assert.Equal(["Data/short.mpq", "Data/changed.mpq", "Data/missing.mpq", "../escape.mpq"], result.Problems.Select(problem => problem.Path));
    }

    [Fact]
    public async Task QuickVerificationHashesOnlyListedPaths()
    {
        using var client = new TempFolder();
        var expected = TempFolder.Random(100, 1);
        client.Write("Data/a.mpq", TempFolder.Random(100, 2));
        client.Write("Data/b.mpq", TempFolder.Random(100, 3));
        var manifest = new ClientManifest { Files = [Entry("Data/a.mpq", expected), Entry("Data/b.mpq", expected)] };

        // a.mpq is wrong too but not listed, so only b.mpq is reported; the backslash path is
        // matched to the manifest's slash form.
        var result = await ManifestService.QuickVerifyClientAsync(client.Root, "", [@"Data\b.mpq"], expectedManifest: manifest);

        Assert.Equal(1, result.ValidFiles);
        Assert.Equal("Data/b.mpq", Assert.Single(result.Problems).Path);
    }

    [Fact]
    public async Task VerificationRefusesOtherVersionsAndEmptyManifests()
    {
        using var client = new TempFolder();
        // A manifest of version 2 is refused, and so is an empty manifest in quick mode.
        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestService.VerifyClientAsync(client.Root, "", expectedManifest: new ClientManifest { ManifestVersion = 2, Files = [Entry("WoW.exe", [1])] }));
        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestService.QuickVerifyClientAsync(client.Root, "", expectedManifest: new ClientManifest()));
    }

    [Fact]
    public void SafePathStaysInsideTheClientFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "Client");
        Assert.Equal(Path.Combine(root, "Data", "a.mpq"), ManifestService.ResolveSafePath(root, "Data/a.mpq"));
        // Refused: an absolute path, a sibling sharing the prefix, a climb, a blank and a bare
        // dot.
        foreach (var path in new[] { "/etc/passwd", "../Client2/a.mpq", "Data/../../a.mpq", " ", "." })
            Assert.Throws<InvalidDataException>(() => ManifestService.ResolveSafePath(root, path));
    }

    [Fact]
    public async Task PublishCopiesListedFilesAndKeepsPackageOnEmptyManifest()
    {
        using var reference = new TempFolder();
        var data = reference.Write("Data/base.mpq", TempFolder.Random(3000, 1));
        reference.Write("readme.txt", [1]);
        var manifest = await ManifestService.CreateManifestAsync(reference.Root);

        var package = await PublishService.PreparePackageAsync(reference.Root, manifest.ManifestPath);

        // Only base.mpq is counted, since readme.txt is not in the manifest.
        Assert.Equal((1, 3000L), (package.FileCount, package.TotalBytes));
        Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(Path.Combine(package.OutputDirectory, "files", "Data", "base.mpq")));
        Assert.True(File.Exists(Path.Combine(package.OutputDirectory, "manifest.json")));
        Assert.False(File.Exists(Path.Combine(package.OutputDirectory, "files", "readme.txt")));

        // A manifest with no files is refused, and the package built before it is left in place.
        var empty = reference.Write("empty.json", "{\"files\":[]}"u8.ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() => PublishService.PreparePackageAsync(reference.Root, empty));
        Assert.True(File.Exists(Path.Combine(package.OutputDirectory, "files", "Data", "base.mpq")));
    }
}
