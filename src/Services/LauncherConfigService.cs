/*
 * Loads and saves the launcher's settings as indented camelCase JSON in a fixed file under a root
 * directory, creating the file with defaults when it is missing.
 */
using System.IO;
using System.Text.Json;
using FennoTo.Models;

namespace FennoTo.Services;

public static class LauncherConfigService
{
    public const string ConfigFileName = "launcher.config.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static LauncherConfig Load(string rootDirectory)
    {
        var path = Path.Combine(rootDirectory, ConfigFileName);
        try
        {
            // Any failure, including bad JSON or a failed save, is logged and defaults are
            // returned without overwriting the file.
            if (!File.Exists(path)) { var fresh = new LauncherConfig(); Save(rootDirectory, fresh); return fresh; }
            return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), JsonOptions) ?? new LauncherConfig();
        }
        catch (Exception ex) { LauncherLogger.Error(ex, "Failed to load launcher config."); return new LauncherConfig(); }
    }

    public static void Save(string rootDirectory, LauncherConfig config)
    {
        var path = Path.Combine(rootDirectory, ConfigFileName);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        // Save overwrites the whole file, and its exceptions reach the caller.
        File.WriteAllText(path, json);
    }
}
