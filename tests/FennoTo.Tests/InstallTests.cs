/*
 * Checks that the installer's extraction self-test passes and that DownloadAndInstallAsync stops
 * with an IOException naming the failed stage for three bad archives: a wrong checksum, an entry
 * climbing out of the install folder, and an archive with no game folder. Each case gets its own
 * TempFolder and archive name on one shared server.
 */
using FennoTo.Services;

namespace FennoTo.Tests;

public class InstallTests
{
    [Fact]
    public void ExtractionSelfTestPasses() => ClientInstallerService.SelfTestExtraction();

    [Fact]
    public async Task InstallRefusesBadChecksumEscapingEntriesAndArchivesWithoutGameFolder()
    {
        await using var server = await StandIn.StartAsync();
        // A null checksum skips verification, so the last two cases reach extraction and
        // discovery; the third has only a readme beside WoW.exe and no Data folder.
        var cases = new[]
        {
            (Archive: HttpJobTests.Zip(("Game/WoW.exe", 10), ("Game/Data/a.mpq", 10)), Sha256: new string('0', 64), Stage: "archive verification"),
            (Archive: HttpJobTests.Zip(("Game/WoW.exe", 10), ("../escape.txt", 10)), Sha256: (string?)null, Stage: "extraction"),
            (Archive: HttpJobTests.Zip(("Game/WoW.exe", 10), ("Game/readme.txt", 10)), Sha256: (string?)null, Stage: "client discovery")
        };
        for (var index = 0; index < cases.Length; index++)
        {
            using var install = new TempFolder();
            server.Files.Write($"client{index}.zip", cases[index].Archive);

            var error = await Assert.ThrowsAsync<IOException>(() => ClientInstallerService.DownloadAndInstallAsync($"{server.Url}/client{index}.zip", install.Root, expectedSha256: cases[index].Sha256));

            Assert.Contains(cases[index].Stage, error.Message);
            // Even in the escape case nothing is written beside the install folder.
            Assert.False(File.Exists(Path.Combine(install.Root, "..", "escape.txt")));
        }
    }
}
