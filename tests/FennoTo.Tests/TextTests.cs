/*
 * Checks the text and number helpers behind the displays: realm population strings, progress
 * percentages and summaries, the scriptMemory line in a config line list, and how news image paths
 * map to site URLs. Each test builds its input inline and compares exact output, so the expected
 * strings act as the format rules.
 */
using FennoTo.Models;
using FennoTo.Services;

namespace FennoTo.Tests;

public class TextTests
{
    /// <summary>
    /// A null Online or Population models an unknown value, and a repeated key would make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, RealmPopulation> Realms(params (string Key, bool? Online, int? Population)[] realms) =>
        realms.ToDictionary(realm => realm.Key, realm => new RealmPopulation { Key = realm.Key, Online = realm.Online, Population = realm.Population });

    [Fact]
    public void PopulationTextsShowCountsOfflineAndUnknownRealms()
    {
        var realms = Realms(("classic", true, 120), ("vanillaplus", false, 50), ("eclipse", true, -3));

        Assert.True(RealmPopulationDisplay.HasRequired(realms));
        // An offline realm shows 0 whatever its stored count, while a negative count and a key
        // missing from the map (tbc) both show the dash.
        Assert.Equal(("120", "0", "0", "—"), (RealmPopulationDisplay.Value(realms, "classic"), RealmPopulationDisplay.Value(realms, "vanillaplus"), RealmPopulationDisplay.Value(realms, "eclipse"), RealmPopulationDisplay.Value(realms, "tbc")));
        // The total is only 120: the offline realm adds nothing, and the negative eclipse count
        // does not lower it.
        Assert.Equal("Общий онлайн: 120", RealmPopulationDisplay.Overall(realms));
        Assert.Equal("Готов · Онлайн: 0", RealmPopulationDisplay.EclipseClientStatus("Готов", false, realms));
        Assert.Equal("Проверка", RealmPopulationDisplay.EclipseClientStatus("Проверка", true, realms));
    }

    [Fact]
    public void OverallPopulationIsUnknownWhenARequiredRealmIsUnknown()
    {
        // Without vanillaplus the required set is incomplete, even though both realms present
        // report counts.
        Assert.False(RealmPopulationDisplay.HasRequired(Realms(("classic", true, 1), ("eclipse", true, 1))));
        Assert.Equal("Общий онлайн: —", RealmPopulationDisplay.Overall(Realms(("classic", true, 1), ("eclipse", true, 1))));
        // A required realm with a null count, or with a null online flag, makes the whole total
        // unknown instead of being skipped.
        Assert.Equal("Общий онлайн: —", RealmPopulationDisplay.Overall(Realms(("classic", true, null), ("vanillaplus", false, null), ("eclipse", true, 1))));
        Assert.Equal("Общий онлайн: —", RealmPopulationDisplay.Overall(Realms(("classic", null, 5), ("vanillaplus", true, 1), ("eclipse", true, 1))));
        Assert.Equal("—", RealmPopulationDisplay.Value(Realms(("classic", true, null)), "classic"));
    }

    [Fact]
    public void ProgressTextsAndFigures()
    {
        // A comma decimal separator, leading text and a space before the percent sign are all
        // accepted.
        Assert.True(PreparationProgressDisplay.TryPercent("Распаковка: 37,5 %", out var percent));
        Assert.Equal(37.5, percent);
        foreach (var message in new[] { "150%", "1234%", "-5%", "без процентов", "" })
            Assert.False(PreparationProgressDisplay.TryPercent(message, out _));
        // A rejected value still sets the out value to 0.
        PreparationProgressDisplay.TryPercent("150%", out var over);
        Assert.Equal(0, over);

        // 50 of 200 network bytes gives 25.0% with one decimal, and 150 remains; the delegate only
        // formats the byte counts.
        Assert.Equal("25.0% · По сети: 50 B из 200 B. Осталось 150 B.", RepairProgressDisplay.NetworkSummary(new RepairProgress { TotalDownloadedBytes = 50, TotalNetworkBytes = 200 }, bytes => bytes + " B"));
        Assert.Equal("100.0% · По сети: 300 B из 200 B. Осталось 0 B.", RepairProgressDisplay.NetworkSummary(new RepairProgress { TotalDownloadedBytes = 300, TotalNetworkBytes = 200 }, bytes => bytes + " B"));
        Assert.Equal("Рассчитываю объём загрузки. Получено по сети: 50 B.", RepairProgressDisplay.NetworkSummary(new RepairProgress { TotalDownloadedBytes = 50 }, bytes => bytes + " B"));

        // Overshoot is capped (50 of 20 gives 100), while a zero or null total gives null instead
        // of a division.
        Assert.Equal([25, 100, null, null], new long?[] { 200, 20, 0, null }.Select(total => new LauncherUpdateProgress { DownloadedBytes = 50, TotalBytes = total }.Percent));
        Assert.True(new RepairResult().IsSuccess);
        Assert.False(new RepairResult { RequestedFiles = 2, RepairedFiles = 1 }.IsSuccess);
        Assert.False(new RepairResult { RequestedFiles = 1, RepairedFiles = 1, FailedFiles = 1 }.IsSuccess);
    }

    [Fact]
    public void ScriptMemoryIsRaisedToTheMinimumOnce()
    {
        var empty = new List<string> { "SET gxApi \"d3d9\"" };
        Assert.True(AddonMemoryService.EnsureMinimum(empty));
        Assert.Equal(["SET gxApi \"d3d9\"", "SET scriptMemory \"512000\""], empty);
        Assert.False(AddonMemoryService.EnsureMinimum(empty));

        var low = new List<string> { "SET scriptMemory 0", "SET x 1", "set scriptmemory \"100000\"" };
        Assert.True(AddonMemoryService.EnsureMinimum(low));
        // A 0 line together with a 100000 line ends as 512000, and the later duplicate is removed.
        Assert.Equal(["SET scriptMemory \"512000\"", "SET x 1"], low);

        var unlimited = new List<string> { "SET scriptMemory 0" };
        Assert.True(AddonMemoryService.EnsureMinimum(unlimited));
        // A lone 0 is kept as it is and only requoted, yet the call still returns true because the
        // line text changed.
        Assert.Equal(["SET scriptMemory \"0\""], unlimited);
    }

    [Fact]
    public void NewsImagesResolveOnlySafeSitePaths()
    {
        var hashed = "news-image30.php?file=" + new string('a', 64) + ".webp";
        Assert.Equal("https://news-site.example/" + hashed, NewsService.ResolveImage("/" + hashed, "x"));
        Assert.Equal("https://news-site.example/assets/a/b.JPG", NewsService.ResolveImage(" assets/a/b.JPG ", "x"));
        // A path climbing out with .. gets a fallback image that differs from the one returned for
        // "x", so the fallback depends on the second argument.
        Assert.Equal("https://news-site.example/assets/cinema115/news-gear.jpg", NewsService.ResolveImage("images/../secret.png", "e61b93090acc58f0"));
        foreach (var value in new[] { "https://elsewhere.example/a.png", "images/a.gif", "images/../a.png", null! })
            Assert.Equal("https://news-site.example/images/forest.png", NewsService.ResolveImage(value, "x"));
    }
}
