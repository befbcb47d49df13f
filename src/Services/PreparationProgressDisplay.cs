/*
 * Takes the first percentage in a message, such as "42%" or "12,5 %", with a comma or dot decimal.
 * It succeeds only for finite values from 0 to 100.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace FennoTo.Services;

// Extracts a percentage from a preparation message.
public static class PreparationProgressDisplay
{
    /// <summary>
    /// The lookbehind blocks matches that start mid-number or after a sign, so "1234%" and "-5%"
    /// yield nothing.
    /// </summary>
    private static readonly Regex Percent = new(@"(?<![\d.,+-])(?<value>\d{1,3}(?:[.,]\d+)?)\s*%", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static bool TryPercent(string message, out double value)
    {
        value = 0;
        if (string.IsNullOrEmpty(message)) return false;
        var match = Percent.Match(message);
        if (match.Success && double.TryParse(match.Groups["value"].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) &&
            double.IsFinite(value) && value is >= 0 and <= 100) return true;
        // Resets value, since a parsed value out of range, such as 150, would otherwise leak out.
        value = 0;
        return false;
    }
}
