/*
 * Rewrites a list of config lines so that exactly one scriptMemory SET remains, holding a value of
 * at least MinimumKiB, and reports whether the list changed. All matching lines are found first.
 * The last one decides the kept value, the first one's position is reused, and the others are
 * removed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

namespace FennoTo.Services;

internal static class AddonMemoryService
{
    internal const int MinimumKiB = 512000;
    private static readonly Regex Assignment = new(@"^\s*SET\s+scriptMemory(?:\s+|$)", RegexOptions.IgnoreCase);
    private static readonly Regex Value = new(@"^\s*SET\s+scriptMemory\s+(?:""(?<value>[+-]?\d+)""|(?<value>[+-]?\d+))\s*$", RegexOptions.IgnoreCase);

    internal static bool EnsureMinimum(List<string> lines)
    {
        List<int> indices = lines.Select((line, index) => (line, index)).Where(item => Assignment.IsMatch(item.line)).Select(item => item.index).ToList();
        int memory = MinimumKiB;
        if (indices.Count > 0)
        {
            Match match = Value.Match(lines[indices[^1]]);
            // Only the last assignment's number is kept, and only if it is 0 or at least the
            // minimum. For example, 262144 or non-numeric text becomes 512000, while 1048576
            // stays.
            if (match.Success && int.TryParse(match.Groups["value"].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int current) && (current == 0 || current >= MinimumKiB))
            {
                memory = current;
            }
        }

        string desired = "SET scriptMemory \"" + memory.ToString(CultureInfo.InvariantCulture) + "\"";
        // False is returned only when a single line already equals the exact canonical text. An
        // unquoted or differently cased line is still rewritten.
        if (indices.Count == 1 && lines[indices[0]] == desired)
        {
            return false;
        }

        if (indices.Count == 0)
        {
            lines.Add(desired);
        }
        else
        {
            lines[indices[0]] = desired;
            // Removing from the highest index down keeps the lower stored indices valid as the
            // list shrinks.
            for (int index = indices.Count - 1; index > 0; index--)
            {
                lines.RemoveAt(indices[index]);
            }
        }
        return true;
    }
}
