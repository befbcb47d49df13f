/*
 * Turns a map of realm key to population into launcher text. It shows per-realm figures, a total
 * over the three required realms, and an Eclipse suffix on the client status. Online null counts
 * as unknown and shows a dash; Online false counts as offline and shows zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FennoTo.Models;

namespace FennoTo.Services;

// Formats live realm population for the launcher: per-realm figures and a sum line.
public static class RealmPopulationDisplay
{
    private const string Unavailable = "—";
    private const string OverallPrefix = "Общий онлайн: ";
    private const string OverallUnknown = OverallPrefix + Unavailable;
    private const string LineSeparator = " · ";
    private const string KeyEclipse = "eclipse";

    /// <summary>
    /// Overall sums exactly these keys, and HasRequired checks for them.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredKeys = Array.AsReadOnly(new[] { "classic", "vanillaplus", "eclipse" });

    public static bool HasRequired(IReadOnlyDictionary<string, RealmPopulation> realms) =>
        RequiredKeys.All(realms.ContainsKey);

    public static string Value(IReadOnlyDictionary<string, RealmPopulation> realms, string key)
    {
        if (!realms.TryGetValue(key, out var population) || population.Online is null)
            return Unavailable;
        if (population.Online == false)
            return "0";
        // A realm that is online without a count shows the dash. Negative counts show as 0.
        return population.Population is { } p ? Math.Max(0, p).ToString() : Unavailable;
    }

    /// <summary>
    /// Any required realm that is missing, unknown, or online without a count makes the whole total
    /// unknown. Offline realms add nothing. For example, classic 10, vanillaplus offline and
    /// eclipse 5 give the prefix plus 15.
    /// </summary>
    public static string Overall(IReadOnlyDictionary<string, RealmPopulation> realms)
    {
        long sum = 0;
        foreach (var key in RequiredKeys)
        {
            if (!realms.TryGetValue(key, out var population) || population.Online is null)
                return OverallUnknown;
            if (population.Online == false)
                continue;
            if (population.Population is null)
                return OverallUnknown;
            sum += Math.Max(0, population.Population.Value);
        }

        return OverallPrefix + sum;
    }

    // Appends the Eclipse online figure to the client status unless busy.
    public static string EclipseClientStatus(string clientStatus, bool busy, IReadOnlyDictionary<string, RealmPopulation> realms) =>
        busy ? clientStatus : clientStatus + LineSeparator + "Онлайн: " + Value(realms, KeyEclipse);
}
