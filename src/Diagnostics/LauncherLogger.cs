namespace FennoTo.Diagnostics;

/// <summary>
/// Appends one timestamped line a call to FennoTo.log beside the launcher. The name starts with
/// "FennoTo" so ManifestService never lists it; a failure to write is swallowed so logging never
/// breaks the caller.
/// </summary>
public static class LauncherLogger
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "FennoTo.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warning(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Error(Exception exception, string message) => Write("ERROR", message + " " + exception);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync) File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }
}
