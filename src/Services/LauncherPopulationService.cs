using System.Net.Http;
using System.Text.Json;

namespace FennoTo.Services;

/// <summary>
/// Online and Population are nullable so a realm with no reported value stays distinct from zero.
/// </summary>
public sealed class RealmPopulation { public bool? Online { get; set; } public int? Population { get; set; } public string Key { get; set; } = ""; }
public sealed class PopulationResponse { public bool Ok { get; set; } public List<RealmPopulation> Realms { get; set; } = new(); }
public sealed class AddonItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Empty arrays by default, so a catalog entry lacking these lists never yields null
    /// collections.
    /// </summary>
    public string[] Included { get; set; } = Array.Empty<string>();
    public string[] Dependencies { get; set; } = Array.Empty<string>();
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
public sealed class AddonRealm { public string Name { get; set; } = ""; public List<AddonItem> Items { get; set; } = new(); }
/// <summary>
/// Realms are keyed by name; a JSON object with a repeated key keeps only one entry.
/// </summary>
public sealed class AddonCatalog { public int Version { get; set; } public Dictionary<string, AddonRealm> Realms { get; set; } = new(); }

// Reads launcher content (news, population, add-on catalog) as JSON from the site.
public static class LauncherContent
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Uses the realm status client, whose short timeout keeps a stalled site from holding the UI.
    /// </summary>
    public static async Task<T> JsonAsync<T>(string url, CancellationToken cancellationToken = default)
    {
        using var response = await RealmStatusService.HttpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty body or a JSON null is refused rather than returned as null.
        if (string.IsNullOrWhiteSpace(body)) throw new InvalidDataException("Сервер вернул пустой ответ.");
        return JsonSerializer.Deserialize<T>(body, JsonOptions) ?? throw new InvalidDataException("Сервер вернул пустой ответ.");
    }
}
