/*
 * Checks that LauncherConfigService creates its config file on the first load, keeps edited values
 * through a save and a reload, and falls back to defaults when the file cannot be parsed.
 */
using FennoTo.Models;
using FennoTo.Services;

namespace FennoTo.Tests;

public class ConfigTests
{
    [Fact]
    public void ConfigIsCreatedSavedAndLoadedAgain()
    {
        using var folder = new TempFolder();
        var config = LauncherConfigService.Load(folder.Root);
        Assert.True(File.Exists(Path.Combine(folder.Root, LauncherConfigService.ConfigFileName)));
        config.GameDirectory = "/games/client";
        config.SavedAccounts.Add("hero");
        config.ClassicVerificationCache.VerifiedFiles["Data/A.mpq"] = new VerifiedFileStamp { Size = 5 };

        LauncherConfigService.Save(folder.Root, config);
        var loaded = LauncherConfigService.Load(folder.Root);

        // Fields the test never set come back as "classic" and -1 after the round trip.
        Assert.Equal(("/games/client", "classic", -1), (loaded.GameDirectory, loaded.SelectedRealmProfile, loaded.PreviewRealmIndex));
        Assert.Equal(["hero"], loaded.SavedAccounts);
        // The key was saved as "Data/A.mpq" and is read back as "data/a.mpq", so verified-file
        // keys are stored lower-cased.
        Assert.Equal(5, loaded.ClassicVerificationCache.VerifiedFiles["data/a.mpq"].Size);
    }

    [Fact]
    public void CorruptConfigGivesDefaults()
    {
        using var folder = new TempFolder();
        // Truncated JSON: Load returns a default config, with ClientMode "Modern", instead of
        // throwing.
        folder.Write(LauncherConfigService.ConfigFileName, "{\"gameDirectory\":"u8.ToArray());
        Assert.Equal("Modern", LauncherConfigService.Load(folder.Root).ClientMode);
    }
}
