/*
 * Tests how EclipseClientService handles a client folder: checking files against a list with an
 * optional stamp cache, moving bot addons into DisabledAddons, clearing localized WDB caches once,
 * finding an existing client, and retiring superseded patches. Every test works in a disposable
 * TempFolder. Several tests call a method twice, so the second call shows what state the first one
 * left behind.
 */
using FennoTo.Services;

namespace FennoTo.Tests;

public class EclipseTests
{
    /// <summary>
    /// Builds a list entry whose size and hash come from the given bytes, so the entry matches a
    /// file written with those same bytes.
    /// </summary>
    private static EclipseFile Entry(string path, byte[] data) => new() { Path = path, Size = data.Length, Sha256 = TempFolder.Sha256(data) };

    [Fact]
    public async Task VerifyReportsProblemsAndQuickModeTrustsUnchangedStamps()
    {
        using var client = new TempFolder();
        var good = TempFolder.Random(100, 1);
        var path = client.Write("Data/a.mpq", good);
        client.Write("Data/b.mpq", good[..10]);
        client.Write("Interface/AddOns/MultiBot/MultiBot.toc", [1]);
        // a.mpq matches its entry, b.mpq has only 10 bytes, c.mpq is never written, and a MultiBot
        // addon folder exists, which gives the three expected problems.
        var list = new EclipseFileList { Files = [Entry("Data/a.mpq", good), Entry("Data/b.mpq", good), Entry("Data/c.mpq", good)] };
        var cache = Path.Combine(client.Root, "verify-cache.json");

        // The first full run also writes the stamp cache at cache, which the later quick runs
        // read.
        Assert.Equal(["Data/b.mpq — неверный размер", "Data/c.mpq — отсутствует", "Interface/AddOns/MultiBot — неподдерживаемый аддон ботов"], await EclipseClientService.VerifyAsync(client.Root, list, cachePath: cache));

        // Other bytes of the same size and write time: quick mode trusts the stamp, a full check does not.
        var stamp = File.GetLastWriteTimeUtc(path);
        // The new content keeps the size at 100 bytes, so only the hash differs.
        File.WriteAllBytes(path, TempFolder.Random(100, 2));
        // Restoring the old write time makes both size and time match the cached stamp.
        File.SetLastWriteTimeUtc(path, stamp);
        Assert.DoesNotContain(await EclipseClientService.VerifyAsync(client.Root, list, cachePath: cache, quick: true), problem => problem.StartsWith("Data/a.mpq"));
        // A key saved in another case still vouches for the file, as Windows paths ignore case.
        File.WriteAllText(cache, File.ReadAllText(cache).Replace("Data/a.mpq", "DATA/A.MPQ"));
        Assert.DoesNotContain(await EclipseClientService.VerifyAsync(client.Root, list, cachePath: cache, quick: true), problem => problem.StartsWith("Data/a.mpq"));
        // A full run hashes the file again and reports the change that quick mode let through.
        Assert.Contains("Data/a.mpq — изменён или повреждён", await EclipseClientService.VerifyAsync(client.Root, list, cachePath: cache));
        // An empty file list is refused rather than reported as a clean client.
        await Assert.ThrowsAsync<InvalidDataException>(() => EclipseClientService.VerifyAsync(client.Root, new EclipseFileList()));
    }

    [Fact]
    public void BotAddonsAreDisabledAndEarlierCopiesSwept()
    {
        using var client = new TempFolder();
        var guid = Guid.NewGuid().ToString("N");
        // Four bot folders and KrakenUI are live, and DisabledAddons already holds three earlier
        // copies, one of them with a hand-made suffix.
        foreach (var folder in new[] { "Interface/AddOns/MultiBot", "Interface/AddOns/CoABotUI", "Interface/AddOns/CoA_BotControl", "Interface/AddOns/CoABotControl", "Interface/AddOns/KrakenUI", $"DisabledAddons/CoABotUI-{guid}", "DisabledAddons/CoABotUI-mine", $"DisabledAddons/MultiBot-{guid}" })
            client.Write(folder + "/addon.toc", [1]);
        string Folder(string relative) => Path.Combine(client.Root, relative);

        // With an explicit set, only CoA_BotControl is moved; the similarly named CoABotControl
        // stays.
        Assert.Equal(1, EclipseClientService.DisableBotAddons(client.Root, new HashSet<string> { "Interface/AddOns/CoA_BotControl" }));
        Assert.True(Directory.Exists(Folder("Interface/AddOns/CoABotControl")));

        // Without a set, the default run returns 4 and leaves only KrakenUI in AddOns.
        Assert.Equal(4, EclipseClientService.DisableBotAddons(client.Root));
        Assert.Equal(["KrakenUI"], Directory.GetDirectories(Folder("Interface/AddOns")).Select(Path.GetFileName));
        // DisabledAddons ends with three folders: CoABotUI-mine, the earlier MultiBot copy, and a
        // newly moved MultiBot folder.
        var disabled = Directory.GetDirectories(Folder("DisabledAddons")).Select(path => Path.GetFileName(path)).ToList();
        Assert.Equal(3, disabled.Count);
        Assert.Contains("CoABotUI-mine", disabled);
        Assert.Contains($"MultiBot-{guid}", disabled);
        // The newly moved MultiBot folder has a name other than the earlier copy's and still holds
        // its addon.toc.
        Assert.True(File.Exists(Path.Combine(Folder("DisabledAddons"), disabled.Single(name => name.StartsWith("MultiBot-") && name != $"MultiBot-{guid}"), "addon.toc")));
    }

    [Fact]
    public void WdbCachesAreClearedOncePerVersion()
    {
        using var client = new TempFolder();
        // Four cache files: three are expected to go, and wowcache.wdb is expected to stay.
        foreach (var file in new[] { "enUS/questcache.wdb", "enUS/itemcache.wdb", "enUS/sub/itemcache.wdb", "enUS/wowcache.wdb" })
            client.Write("Cache/WDB/" + file, [1]);

        // The first call deletes three files and keeps wowcache.wdb.
        Assert.Equal(3, EclipseClientService.ClearLocalizedWdbCache(client.Root));
        client.Write("Cache/WDB/enUS/itemcache.wdb", [1]);
        // itemcache.wdb was written again, yet the second call deletes nothing, so the clear runs
        // only once.
        Assert.Equal(0, EclipseClientService.ClearLocalizedWdbCache(client.Root));
        Assert.Equal(["itemcache.wdb", "wowcache.wdb"], Directory.GetFiles(Path.Combine(client.Root, "Cache", "WDB", "enUS")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ExistingClientIsTheSelectedFolderOrItsChildAndPathsStayInside()
    {
        using var folder = new TempFolder();
        // a holds Data and kraken.exe, b holds a client one level down with a patch MPQ, and c
        // holds only Data, which the last check does not accept as a client.
        folder.Write("a/Data/x.mpq", [1]);
        folder.Write("a/kraken.exe", [1]);
        folder.Write("b/Kraken Eclipse/Data/patch-ZZZK.MPQ", [1]);
        folder.Write("c/Data/x.mpq", [1]);

        Assert.Equal(Path.Combine(folder.Root, "a"), EclipseClientService.FindExisting(Path.Combine(folder.Root, "a")));
        Assert.Equal(Path.Combine(folder.Root, "b", "Kraken Eclipse"), EclipseClientService.FindExisting(Path.Combine(folder.Root, "b")));
        Assert.Null(EclipseClientService.FindExisting(Path.Combine(folder.Root, "c")));
        // A relative path climbing into a sibling whose name starts with "a" is refused.
        Assert.Throws<InvalidDataException>(() => EclipseClientService.SafePath(Path.Combine(folder.Root, "a"), "../a2/Data"));
    }

    [Fact]
    public async Task SupersededPatchesAreRetiredOnlyAfterActivePatchesVerify()
    {
        using var client = new TempFolder();
        // The locale patch and the consolidated patch are active; the other three are retired
        // candidates with their own content.
        byte[] active = [1, 2, 3], locale = [4, 5], old = [6], mine = [7];
        client.Write(EclipseClientService.ConsolidatedPatchPath, active);
        client.Write("Data/enUS/patch-enUS-4.MPQ", locale);
        var duplicate = client.Write("Data/patch-ZZZ-old.MPQ", old);
        var modified = client.Write("Data/patch-ZZZK-mine.MPQ", mine);
        var unrelated = client.Write("Data/patch-Q.MPQ", old);
        var list = new EclipseFileList
        {
            Files = [Entry(EclipseClientService.ConsolidatedPatchPath, active), Entry("Data/enUS/patch-enUS-4.MPQ", locale)],
            RetiredPatches = [Entry("Data/patch-ZZZ-old.MPQ", old), Entry("Data/patch-ZZZK-mine.MPQ", old), Entry("Data/patch-Q.MPQ", old)]
        };

        // The consolidated patch is listed with the hash of mine, so the active file on disk fails
        // the check, and retirement throws before it touches any retired patch.
        var unverified = new EclipseFileList { Files = [Entry(EclipseClientService.ConsolidatedPatchPath, mine), list.Files[1]], RetiredPatches = list.RetiredPatches };
        await Assert.ThrowsAsync<IOException>(() => EclipseClientService.RetireSupersededPatchesAsync(client.Root, unverified));
        Assert.True(File.Exists(duplicate));

        // With the real list, the active patches verify and retirement goes ahead.
        await EclipseClientService.RetireSupersededPatchesAsync(client.Root, list);

        // patch-ZZZ-old matches its retired entry and is deleted.
        Assert.False(File.Exists(duplicate));
        // patch-ZZZK-mine does not match its entry, so it is moved into DisabledPatches with its
        // bytes unchanged.
        Assert.False(File.Exists(modified));
        Assert.Equal(mine, File.ReadAllBytes(Path.Combine(client.Root, "DisabledPatches", "patch-ZZZK-mine.MPQ")));
        // patch-Q.MPQ matches its retired entry but is still on disk afterwards.
        Assert.True(File.Exists(unrelated));
    }
}
