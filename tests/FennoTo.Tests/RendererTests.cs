/*
 * Tests DxvkCrashCompatibility, which reads crash reports from the client's Errors folder to
 * decide whether to switch to the native renderer. Report builds a crash text whose exe path,
 * fault address, first stack frame and translation DLL can each be changed, so every check varies
 * one clue from the matching case. The report gives the driver module the range 0x10000000 to
 * 0x10200000.
 */
using FennoTo.Services;

namespace FennoTo.Tests;

public class RendererTests
{
    private const string Driver = "/drivers/amdvlk32.dll";

    /// <summary>
    /// The first frame is the faulting address in firstFrame; the second frame is translation,
    /// placed beside the exe.
    /// </summary>
    private static string Report(string exe, string address = "10001234", string firstFrame = Driver, string translation = "d3d9.dll") => $"""
        Exe: {exe}
        Exception: C0000005 (ACCESS_VIOLATION) at 0023:{address}
        Stack Trace (Manual)
        {address}  0019FF00  0023:{address} {firstFrame}
        60001000  0019FF10  0023:60001000 {Path.Combine(Path.GetDirectoryName(exe)!, translation)}
        Stack Trace (Using DBGHELP.DLL)
        0x10000000 - 0x10200000 {Driver}
        """;

    [Fact]
    public void NativeRendererOnlyAfterConfirmedCrashOfAnActiveDriver()
    {
        using var client = new TempFolder();
        var exe = Path.Combine(client.Root, "WoW.exe");
        // No crash report exists yet, so the native renderer is not chosen.
        Assert.False(DxvkCrashCompatibility.ShouldUseNativeRenderer(client.Root, exe, [Driver]));
        client.Write("Errors/2026-12-01Crash.txt", System.Text.Encoding.UTF8.GetBytes(Report(exe)));

        Assert.True(DxvkCrashCompatibility.ShouldUseNativeRenderer(client.Root, exe, [Driver]));
        // A driver at another path, or no driver list at all, does not count as the crashing
        // driver.
        Assert.False(DxvkCrashCompatibility.ShouldUseNativeRenderer(client.Root, exe, ["/drivers/other/amdvlk32.dll"]));
        Assert.False(DxvkCrashCompatibility.ShouldUseNativeRenderer(client.Root, exe));
    }

    [Fact]
    public void CrashReportNamesTheDriverOnlyWhenEveryClueAgrees()
    {
        var exe = Path.Combine(Path.GetTempPath(), "client", "WoW.exe");
        // Every clue agrees, so the driver path is returned.
        Assert.Equal(Driver, DxvkCrashCompatibility.GetFaultingAmdVulkanModule(Report(exe), exe));
        Assert.Null(DxvkCrashCompatibility.GetFaultingAmdVulkanModule(Report(exe), Path.Combine(Path.GetTempPath(), "other", "WoW.exe")));
        // 10200000 is the end of the module range and counts as outside it.
        Assert.Null(DxvkCrashCompatibility.GetFaultingAmdVulkanModule(Report(exe, address: "10200000"), exe));
        // Then: another first frame, another translation DLL, and a report without the manual
        // stack header.
        Assert.Null(DxvkCrashCompatibility.GetFaultingAmdVulkanModule(Report(exe, firstFrame: "/drivers/nvoglv32.dll"), exe));
        Assert.Null(DxvkCrashCompatibility.GetFaultingAmdVulkanModule(Report(exe, translation: "other.dll"), exe));
        Assert.Null(DxvkCrashCompatibility.GetFaultingAmdVulkanModule(Report(exe).Replace("Stack Trace (Manual)", ""), exe));
    }
}
