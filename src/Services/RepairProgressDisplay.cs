using System;
using FennoTo.Models;

namespace FennoTo.Services;

// Formats repair progress by network bytes only. When the total network size
// is not known yet, the display stays in a calculating mode.
public static class RepairProgressDisplay
{
    public static string NetworkSummary(RepairProgress progress, Func<long, string> format)
    {
        var done = Math.Max(0, progress.TotalDownloadedBytes);
        // With no known network total, only the received bytes are shown and no percentage is
        // computed.
        if (progress.TotalNetworkBytes is not { } total) return "Рассчитываю объём загрузки. Получено по сети: " + format(done) + ".";
        var percent = FileHashProgress.Percent(done, total);
        // Remaining is clamped at 0 when received bytes exceed the estimated total.
        var remaining = Math.Max(0, total - done);
        return $"{percent:F1}% · По сети: {format(done)} из {format(total)}. Осталось {format(remaining)}.";
    }
}
