/*
 * Settings and service payloads serialized with System.Text.Json. They cover the launcher config
 * with per-realm directories, client modes and verification caches, the stamps that let a quick
 * verify recognise unchanged files, a publish result and server statistics.
 */
using System.Text.Json.Serialization;
namespace FennoTo.Models;

public sealed class LauncherConfig
{
    public bool AutoLoginEnabled { get; set; }
    public string UpdateSource { get; set; } = string.Empty;
    public bool CloseAfterLaunch { get; set; } = true;
    public bool PasswordAutofillEnabled { get; set; } = true;
    public bool VanillaPlusHdEnabled { get; set; }
    public string PendingVanillaPlusLocale { get; set; } = string.Empty;
    public string GameDirectory { get; set; } = string.Empty;
    public string SelectedRealmProfile { get; set; } = "classic";
    public string ClassicGameDirectory { get; set; } = string.Empty;
    public string VanillaPlusGameDirectory { get; set; } = string.Empty;
    public string EclipseGameDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to -1, which lies outside any zero-based index.
    /// </summary>
    public int PreviewRealmIndex { get; set; } = -1;
    public string ClientMode { get; set; } = "Modern";
    public string LastAppliedClientMode { get; set; } = string.Empty;
    public string ClassicLastAppliedClientMode { get; set; } = string.Empty;
    public string VanillaPlusLastAppliedClientMode { get; set; } = string.Empty;
    /// <summary>
    /// Classic and Vanilla+ each keep their own cache; the flat LastVerified fields below hold the
    /// same kind of data without a realm split.
    /// </summary>
    public RealmVerificationCache ClassicVerificationCache { get; set; } = new();
    public RealmVerificationCache VanillaPlusVerificationCache { get; set; } = new();
    public DateTimeOffset LastSuccessfulQuickVerifyUtc { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset LastVerifiedManifestGeneratedUtc { get; set; } = DateTimeOffset.MinValue;
    public string LastVerifiedGameDirectory { get; set; } = string.Empty;
    public int LastVerifiedManifestFileCount { get; set; }
    public long LastVerifiedWowSize { get; set; }
    public long LastVerifiedWowWriteUtcTicks { get; set; }
    public List<string> SavedAccounts { get; set; } = [];
    public List<SavedAccountCredential> SavedCredentials { get; set; } = [];
    public string SelectedAccountLogin { get; set; } = string.Empty;
}
public sealed class RealmVerificationCache
{
    /// <summary>
    /// Together with the file count, wow size and write time, these record the state seen at the
    /// last successful quick verify.
    /// </summary>
    public int LastVerifiedManifestRevision { get; set; }
    public int LastVerifiedManifestFileCount { get; set; }
    public long LastVerifiedWowSize { get; set; }
    public long LastVerifiedWowWriteUtcTicks { get; set; }
    public DateTimeOffset LastSuccessfulQuickVerifyUtc { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset LastVerifiedManifestGeneratedUtc { get; set; } = DateTimeOffset.MinValue;
    public string LastVerifiedGameDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Populate makes the deserializer add entries into the dictionary built by the initializer, so
    /// its case-insensitive comparer survives. Replacing it instead would create a new dictionary
    /// with the default, case-sensitive comparer.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, VerifiedFileStamp> VerifiedFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
/// <summary>
/// Size and last write time in UTC ticks, recorded for each verified file.
/// </summary>
public sealed class VerifiedFileStamp { public long Size { get; set; } public long LastWriteUtcTicks { get; set; } }

public sealed class PublishResult
{
    public string OutputDirectory { get; init; } = string.Empty;
    public int FileCount { get; init; }
    public long TotalBytes { get; init; }
}

/// <summary>
/// Ok and Error report the outcome of a stats request; the other members hold account and character
/// counts, the faction split and the top players.
/// </summary>
public sealed class ServerStatsResponse { public bool Ok { get; set; } public int Accounts { get; set; } public int Characters { get; set; } public FactionActivity Factions { get; set; } = new(); public List<ServerTopPlayer> TopPlayers { get; set; } = []; public string Error { get; set; } = string.Empty; }
public sealed class FactionActivity { public int Alliance { get; set; } public int Horde { get; set; } public double AlliancePercent { get; set; } public double HordePercent { get; set; } }
public sealed class ServerTopPlayer { public string Name { get; set; } = string.Empty; public int Race { get; set; } public int Class { get; set; } public int Level { get; set; } public long TotalTime { get; set; } }
/// <summary>
/// A saved account entry of the config; the launcher reads none of its members yet.
/// </summary>
public sealed class SavedAccountCredential { }
