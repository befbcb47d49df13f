/*
 * Maintains an Eclipse client folder on disk. It removes listed bot-control addons, clears stale
 * WDB cache files once per marker value, locates a client folder, retires older patch archives
 * after checking the active ones, and verifies manifest files by size and SHA-256. Relative paths
 * are joined to the folder through SafePath, which throws when the result falls outside the folder
 * root. Reparse points (links and junctions) are checked before most deletions or moves; depending
 * on the step, they cause a skip, an exception, or removal of the link itself. VerifyAsync can
 * reuse size, timestamp and hash stamps that its previous run saved as JSON for the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FennoTo.Services;

/// <summary>Installation and validation operations for the Eclipse client.</summary>
public static class EclipseClientService
{
    /// <summary>
    /// Addon folder names looked up under Interface/AddOns. DisableBotAddons removes or moves them,
    /// and VerifyAsync reports any that are still present.
    /// </summary>
    static readonly string[] UnsupportedBotAddons =
    [
        "CoACompanions",
        "CoACompanion",
        "CoABotUI",
        "CoABotControl",
        "CoA_BotControl",
        "MultiBot"
    ];
    /// <summary>
    /// GetConsolidatedPatchPath chooses this name unless the manifest lists the legacy name below.
    /// Unmatched retired patches are moved aside only while this name is the active one.
    /// </summary>
    internal const string ConsolidatedPatchPath = "Data/patch-ZZZK.MPQ";
    internal const string LegacyConsolidatedPatchPath = "Data/patch-ZZZZZZ-KrakenUI.MPQ";

    /// <summary>
    /// Removes known unsupported control addons from Interface/AddOns. MultiBot is moved
    /// to DisabledAddons; the others are deleted.
    /// Automatic repair (<c>selected == null</c>) also removes earlier disabled copies.
    /// An explicit selection by path handles client-matched folder names such as CoA_BotControl.
    /// </summary>
    public static int DisableBotAddons(string folder, IReadOnlySet<string>? selected = null)
    {
        // Counts each addon folder removed or moved, plus each earlier disabled copy deleted
        // during automatic repair.
        int disabled = 0;
        foreach (string id in UnsupportedBotAddons)
        {
            string addonPath = "Interface/AddOns/" + id;
            // An explicit selection must contain the full relative path, so a set holding only
            // "Interface/AddOns/MultiBot" leaves every other listed addon untouched.
            if (selected != null && !selected.Contains(addonPath)) continue;
            string source = SafePath(folder, addonPath);
            if (Directory.Exists(source))
            {
                if (id == "MultiBot")
                {
                    // A 32-hex-digit GUID suffix keeps repeated disables from colliding inside
                    // DisabledAddons. The cleanup loop below recognizes exactly this "id-guid"
                    // form.
                    string destination = SafePath(folder,
                        "DisabledAddons/" + id + "-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    Directory.Move(source, destination);
                }
                else
                {
                    DeleteControlAddon(source);
                }
                disabled++;
            }
            // Cleanup of earlier disabled copies runs only in automatic repair and never for
            // MultiBot, so disabled MultiBot copies are kept rather than deleted.
            if (selected != null || id == "MultiBot") continue;

            string disabledRoot = SafePath(folder, "DisabledAddons");
            if (!Directory.Exists(disabledRoot)) continue;
            foreach (string candidate in Directory.EnumerateDirectories(disabledRoot))
            {
                string name = Path.GetFileName(candidate);
                // A folder matches when its name equals the id, or is the id followed by a hyphen
                // and an "N"-format GUID. For example, "CoABotUI-" plus 32 hex digits matches,
                // while "CoABotUI-old" and "CoACompanions" (checked against "CoACompanion") do
                // not.
                if (!name.Equals(id, StringComparison.OrdinalIgnoreCase) &&
                    (!name.StartsWith(id + "-", StringComparison.OrdinalIgnoreCase) ||
                     !Guid.TryParseExact(name[(id.Length + 1)..], "N", out _)))
                    continue;
                // During automatic repair, leave ordinary disabled add-ons alone
                // and remove only the copies of this add-on.
                DeleteControlAddon(candidate);
                disabled++;
            }
        }
        // Zero means nothing was found; the method does not report which addons were handled.
        return disabled;
    }

    /// <summary>
    /// Deletes a directory tree without following links. A reparse-point root is removed as the
    /// link itself by the non-recursive Directory.Delete. Inside the tree, linked entries are
    /// deleted as links and ordinary subdirectories are handled recursively.
    /// </summary>
    static void DeleteControlAddon(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
            Directory.Delete(path);
            return;
        }

        // Replace only an ordinary directory object. An operating-system reparse
        // point is a link or junction and must be removed as a link, not by
        // recursively deleting whatever the destination contains.
        foreach (string entry in Directory.EnumerateFileSystemEntries(path)) {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) {
                if ((attributes & FileAttributes.Directory) != 0) Directory.Delete(entry);
                else File.Delete(entry);
            } else if ((attributes & FileAttributes.Directory) != 0) {
                // Recursion only descends into real directories, so the walk never enters a
                // junction's target.
                DeleteControlAddon(entry);
            } else {
                File.Delete(entry);
            }
        }
        // The loop above has emptied the directory, so a non-recursive delete is enough here.
        Directory.Delete(path);
    }

    /// <summary>Removes cached name/quest responses produced by an older localization contract.</summary>
    public static int ClearLocalizedWdbCache(string folder)
    {
        // Each cache generation is versioned by its own marker file.
        return ClearLegacyLocalizedWdbCache(folder) + ClearItemRequirementsCache(folder);
    }

    /// <summary>
    /// Deletes itemcache.wdb files found in each Cache/WDB locale folder or one level below it, and
    /// does so once per marker value. It returns 0 without deleting anything when Cache, WDB or the
    /// marker is a reparse point, or when the marker already holds the current value.
    /// </summary>
    static int ClearItemRequirementsCache(string folder)
    {
        string cache = SafePath(folder, "Cache");
        if (Directory.Exists(cache) &&
            (File.GetAttributes(cache) & FileAttributes.ReparsePoint) != 0)
            return 0;
        // Creates Cache when it is missing so the marker can still be written. On a fresh folder
        // with no WDB directory, the marker is written and 0 is returned.
        Directory.CreateDirectory(cache);
        string marker = Path.Combine(cache, "KrakenEclipse-ItemCache.version");
        if (File.Exists(marker)) {
            if ((File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0)
                return 0;
            // This compares the whole file text exactly and case-sensitively. Any other content,
            // including a trailing newline, triggers another clear.
            if (File.ReadAllText(marker) == "20261127-requirements-v2") {
                return 0;
            }
        }
        string directory = Path.Combine(cache, "WDB");
        if (Directory.Exists(directory) &&
            (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            return 0;
        int removed = 0;
        // Cleared whenever a linked locale, subfolder or cache file is skipped. The marker is then
        // not written, so the next call scans again.
        bool remove = true;
        if (Directory.Exists(directory))
            foreach (string locale in Directory.EnumerateDirectories(directory)) {
                if ((File.GetAttributes(locale) & FileAttributes.ReparsePoint) != 0) {
                    remove = false;
                    continue;
                }
                // Scans the locale folder itself plus its immediate subdirectories; deeper levels
                // are not searched.
                foreach (string cacheDirectory in new[] { locale }
                    .Concat(Directory.EnumerateDirectories(locale))) {
                    if ((File.GetAttributes(cacheDirectory) & FileAttributes.ReparsePoint) != 0) {
                        remove = false;
                        continue;
                    }
                    foreach (string path in Directory.EnumerateFiles(cacheDirectory)) {
                        if (!Path.GetFileName(path).Equals("itemcache.wdb",
                            StringComparison.OrdinalIgnoreCase)) continue;
                        FileAttributes attributes = File.GetAttributes(path);
                        if ((attributes & FileAttributes.ReparsePoint) != 0) {
                            remove = false;
                            continue;
                        }
                        // Clears the read-only flag first so that File.Delete does not fail with
                        // UnauthorizedAccessException.
                        if ((attributes & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                        File.Delete(path);
                        removed++;
                    }
                }
            }
        // The marker records that a full scan finished; the removed count can be zero.
        if (remove) File.WriteAllText(marker, "20261127-requirements-v2");
        return removed;
    }

    /// <summary>Legacy text response caches.</summary>
    static int ClearLegacyLocalizedWdbCache(string folder)
    {
        // Uses the same marker scheme as ClearItemRequirementsCache, but with its own marker file.
        // It targets five cache file names lying directly in each WDB locale folder.
        string cache = SafePath(folder, "Cache");
        if (Directory.Exists(cache) &&
            (File.GetAttributes(cache) & FileAttributes.ReparsePoint) != 0)
            return 0;
        Directory.CreateDirectory(cache);
        string marker = Path.Combine(cache, "KrakenEclipse-Localization.version");
        if (File.Exists(marker)) {
            if ((File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0)
                return 0;
            if (File.ReadAllText(marker) ==
            "20261106-native-quest-and-world-locale")
            return 0;
        }
        string directory = Path.Combine(cache, "WDB");
        if (Directory.Exists(directory) &&
            (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            return 0;
        // File names are compared case-insensitively, so "QuestCache.WDB" is also removed.
        var names = new HashSet<string>(new[]
        {
            "questcache.wdb",
            "creaturecache.wdb",
            "gameobjectcache.wdb",
            "itemcache.wdb",
            "npccache.wdb"
        }, StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        bool remove = true;
        if (Directory.Exists(directory))
            foreach (string locale in Directory.EnumerateDirectories(directory)) {
                if ((File.GetAttributes(locale) & FileAttributes.ReparsePoint) != 0) {
                    remove = false;
                    continue;
                }
                foreach (string path in Directory.EnumerateFiles(locale)) {
                    if (!names.Contains(Path.GetFileName(path))) continue;
                    FileAttributes attributes = File.GetAttributes(path);
                    // Unlike the item cache pass, a reparse-point file here does not clear remove
                    // and is still passed to File.Delete. Only its read-only flag is left
                    // unchanged.
                    if ((attributes & FileAttributes.ReparsePoint) == 0 &&
                        (attributes & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                    File.Delete(path);
                    removed++;
                }
            }
        if (remove) {
            File.WriteAllText(marker, "20261106-native-quest-and-world-locale");
        }
        return removed;
    }

    /// <summary>A downloaded Eclipse client may be the selected folder or its child.</summary>
    public static string? FindExisting(string selected)
    {
        // Tries the selected folder first and then its "Kraken Eclipse" child, both as full paths.
        // For "D:\Games", a client in "D:\Games\Kraken Eclipse" is found by the second candidate.
        foreach (string candidate in new[] { Path.GetFullPath(selected),
            Path.Combine(Path.GetFullPath(selected), "Kraken Eclipse") })
        {
            // A candidate needs a Data folder plus at least one of the three files below; the
            // first candidate that qualifies is returned.
            if (!Directory.Exists(Path.Combine(candidate, "Data"))) continue;
            if (File.Exists(Path.Combine(candidate, "kraken.exe")) ||
                File.Exists(Path.Combine(candidate, "Extensions.dll")) ||
                File.Exists(Path.Combine(candidate, "Data", "patch-ZZZK.MPQ")))
                return candidate;
        }
        return null;
    }

    /// <summary>Combines a safe base folder with a relative path from trusted metadata.</summary>
    public static string SafePath(string folder, string relative)
    {
        // The trailing separator makes the prefix test match whole path segments. Root "C:\Game\"
        // rejects "C:\GameOld\x", which a bare "C:\Game" prefix would accept. GetFullPath resolves
        // ".." segments before the check, and a rooted relative argument replaces the root in
        // Path.Combine, so it is rejected unless it lies inside.
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(root, relative));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Некорректный путь файла Eclipse.");
        return path;
    }

    internal static string GetConsolidatedPatchPath(EclipseFileList manifest)
    {
        // The legacy name wins whenever the manifest lists it in any letter case.
        return manifest.Files.Any(f => f.Path.Equals(
            LegacyConsolidatedPatchPath, StringComparison.OrdinalIgnoreCase))
            ? LegacyConsolidatedPatchPath : ConsolidatedPatchPath;
    }

    /// <summary>
    /// Does nothing unless the manifest lists retired patches. Otherwise it first verifies the
    /// active consolidated patch and Data/enUS/patch-enUS-4.MPQ by size and SHA-256, throwing on a
    /// mismatch or reparse point. Only after that does it delete or move any retired file.
    /// </summary>
    public static async Task RetireSupersededPatchesAsync(
        string folder, EclipseFileList manifest)
    {
        if (manifest.RetiredPatches.Count == 0) return;

        // Verify the active patches before moving their predecessors out of
        // the client data directory.
        string activeName = GetConsolidatedPatchPath(manifest);
        // Single throws when the manifest has no entry, or several entries, for the active name;
        // the same holds for the enUS entry below.
        EclipseFile replacement = manifest.Files.Single(file =>
            file.Path.Equals(activeName, StringComparison.OrdinalIgnoreCase));
        if ((File.GetAttributes(SafePath(folder, "Data")) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Eclipse Data directory is a reparse point.");
        foreach (EclipseFile publishedPatch in new[] {
            replacement,
            manifest.Files.Single(f => f.Path.Equals(
                "Data/enUS/patch-enUS-4.MPQ", StringComparison.OrdinalIgnoreCase))
        }) {
            string publishedPath = SafePath(folder, publishedPatch.Path);
            if ((File.GetAttributes(publishedPath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Eclipse patch is a reparse point.");
            // The hash covers the whole stream, and the size check compares the opened file's
            // length with the manifest size.
            await using FileStream patch = File.OpenRead(publishedPath);
            if (patch.Length != publishedPatch.Size ||
                !Convert.ToHexString(
                    await SHA256.HashDataAsync(patch))
                    .Equals(publishedPatch.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException(
                    "Eclipse localization patch verification failed.");
        }

        // Only retired names outside the current manifest are touched.
        foreach (var retired in manifest.RetiredPatches.GroupBy(p => p.Path,
                     StringComparer.OrdinalIgnoreCase)) {
            // Grouping retired entries by path, case-insensitively, lets one file on disk match
            // any of several published size and hash pairs for that name.
            string relative = retired.Key;
            // Only Data/patch-ZG.MPQ, or a name of the form Data/patch-, three or more Z, an
            // optional K, a hyphen, a name without slashes and .MPQ, qualifies. For example,
            // "Data/patch-ZZZZZZ-KrakenUI.MPQ" matches, while "Data/patch-ZZZK.MPQ" lacks the
            // hyphen part and does not. Names still present in the manifest are skipped.
            if ((!relative.Equals("Data/patch-ZG.MPQ", StringComparison.OrdinalIgnoreCase) &&
                 !Regex.IsMatch(relative, @"\AData/patch-Z{3,}K?-[^/\\]+\.MPQ\z",
                    RegexOptions.IgnoreCase)) ||
                manifest.Files.Any(file => file.Path.Equals(
                    relative, StringComparison.OrdinalIgnoreCase))) continue;
            string source = SafePath(folder, relative);
            // Missing files and links are left alone.
            if (!File.Exists(source) ||
                (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) continue;
            bool duplicate;
            await using (FileStream retiredPatch = File.OpenRead(source)) {
                long length = retiredPatch.Length;
                string hash = Convert.ToHexString(
                    await SHA256.HashDataAsync(retiredPatch));
                // A duplicate needs both the byte length and the hash to match one published entry
                // for this name.
                duplicate = retired.Any(p => p.Size == length &&
                    p.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase));
            }
            // A true duplicate is safe to remove. Any other patch under a
            // retired filename is disabled, never deleted.
            if (duplicate) {
                File.Delete(source);
            } else if (activeName == ConsolidatedPatchPath) {
                // Non-duplicates are moved aside only while the current consolidated name is
                // active. Under the legacy name, such a file stays in place.
                string isolated = SafePath(folder, "DisabledPatches");
                if (Directory.Exists(isolated) &&
                    (File.GetAttributes(isolated) &
                     FileAttributes.ReparsePoint) != 0)
                    throw new IOException(
                        "Eclipse DisabledPatches directory is a reparse point.");
                Directory.CreateDirectory(isolated);
                string name = Path.GetFileName(source);
                string destination = Path.Combine(isolated, name);
                // File.Move without overwrite throws when the target exists, so a GUID prefix
                // gives a fresh name when an earlier move already used this one.
                if (File.Exists(destination))
                    destination = Path.Combine(isolated,
                        Guid.NewGuid().ToString("N") + "-" + name);
                File.Move(source, destination);
            }
        }
    }

    /// <summary>Verify size and calculate SHA-256. Optional cache can skip unchanged files.</summary>
    public static async Task<List<string>> VerifyAsync(string folder, EclipseFileList manifest,
        IProgress<int>? progress = null, string? cachePath = null, bool quick = false)
    {
        // An empty manifest is treated as invalid rather than as trivially verified.
        if (manifest.Files.Count == 0) throw new InvalidDataException("Список файлов Eclipse пуст.");
        string root = Path.GetFullPath(folder);
        EclipseVerificationCache prior = new();
        if (quick && cachePath != null)
        {
            // The prior cache is read only in quick mode. An unreadable or malformed cache file,
            // or one that deserializes to null, leaves the empty default in place.
            try { prior = JsonSerializer.Deserialize<EclipseVerificationCache>(await File.ReadAllTextAsync(cachePath)) ?? prior; }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        // Stamps recorded for a different client folder are discarded.
        if (!prior.Folder.Equals(root, StringComparison.OrdinalIgnoreCase)) prior = new();
        // Built fresh on each run, so only files that pass are recorded; missing, changed or
        // unreadable files drop out of the saved cache.
        var cache = new EclipseVerificationCache { Folder = root };
        List<string> problems = [];
        // Progress is weighted by file size with a minimum of 1, so zero-byte files still advance
        // it. For sizes 0 and 3, total is 4, and progress reads 25 after the first file.
        long total = manifest.Files.Sum(f => Math.Max(f.Size, 1));
        long done = 0;
        foreach (var file in manifest.Files)
        {
            string path = SafePath(root, file.Path);
            // A malformed manifest hash aborts the whole run with an exception instead of being
            // reported as a per-file problem.
            if (!Regex.IsMatch(file.Sha256, "^[0-9a-fA-F]{64}$"))
                throw new InvalidDataException("Некорректная контрольная сумма Eclipse.");
            try
            {
                var info = new FileInfo(path);
                // The timestamp is captured before hashing, so it can be compared again
                // afterwards.
                long ticks = info.Exists ? info.LastWriteTimeUtc.Ticks : 0;
                if (!info.Exists) problems.Add(file.Path + " — отсутствует");
                else if (info.Length != file.Size) problems.Add(file.Path + " — неверный размер");
                // Quick mode still requires a timestamp/size/hash match.
                else if (quick && prior.Files.TryGetValue(file.Path, out var cached) &&
                    cached.Size == file.Size && cached.Ticks == ticks &&
                    cached.Hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The stamp is carried over without reading the file, which is what makes
                    // quick mode fast.
                    cache.Files[file.Path] = cached;
                }
                else
                {
                    // FileShare.Read prevents concurrent writers from changing
                    // the bytes while they are hashed.
                    await using var stream = new FileStream(
                        path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
                        useAsync: true);
                    string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
                    // Refresh reloads length and timestamp after hashing. A file that changed
                    // meanwhile is reported as changed and is not cached.
                    info.Refresh();
                    if (info.Length != file.Size || info.LastWriteTimeUtc.Ticks != ticks ||
                        !hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                        problems.Add(file.Path + " — изменён или повреждён");
                    else
                        cache.Files[file.Path] = new EclipseStamp { Size = file.Size, Ticks = ticks, Hash = hash };
                }
            }
            catch (IOException) { problems.Add(file.Path + " — не удалось прочитать"); }
            catch (UnauthorizedAccessException) { problems.Add(file.Path + " — нет доступа"); }
            done += Math.Max(file.Size, 1);
            // Math.Min caps the value at 100.
            progress?.Report((int)Math.Min(100, done * 100 / total));
        }
        if (cachePath != null) try {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            // Writing to a .tmp file and then moving it over the target means this write never
            // leaves half-written JSON at cachePath. IO and access failures are ignored, because
            // the cache is only an optimisation.
            string temporaryCache = cachePath + ".tmp";
            await File.WriteAllTextAsync(
                temporaryCache, JsonSerializer.Serialize(cache));
            File.Move(temporaryCache, cachePath, overwrite: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Addon checks run after the cache is saved and add only to the returned problems, never
        // to the cache.
        foreach (string id in UnsupportedBotAddons)
        {
            if (Directory.Exists(SafePath(folder, "Interface/AddOns/" + id)))
                problems.Add("Interface/AddOns/" + id + " — неподдерживаемый аддон ботов");
        }
        return problems;
    }
}
