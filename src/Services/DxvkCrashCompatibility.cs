/*
 * Decides whether a launch should turn off DXVK by checking the game's recent crash reports for an
 * access violation inside the 32-bit AMD Vulkan driver. ShouldUseNativeRenderer gets the active
 * 32-bit Vulkan driver paths from the caller or from GetActive32BitVulkanDrivers. It then passes
 * each of up to eight newest reports to GetFaultingAmdVulkanModule. That parser requires the same
 * executable, a top stack frame at the faulting address in amdvlk32.dll, the game-folder d3d9.dll
 * somewhere in the stack, and the address inside the driver's listed range. A true result needs
 * the returned path to also be in the active driver set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace FennoTo.Services;

public static class DxvkCrashCompatibility
{
    /// <summary>
    /// Timeout for every regex here; exceeding it throws RegexMatchTimeoutException, which
    /// ShouldUseNativeRenderer catches and treats as no confirmed crash.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Cap of 512 KiB applied to report file size, to report text length in characters, and to
    /// driver manifest size.
    /// </summary>
    private const int MaxReportBytes = 512 * 1024;

    /// <summary>
    /// Returns true only when one of the eight most recently written *Crash.txt files under
    /// gameDirectory\Errors is traced to an active driver; listed I/O, argument, regex-timeout and
    /// security failures are logged and yield false.
    /// </summary>
    public static bool ShouldUseNativeRenderer(
        string gameDirectory,
        string gameExecutable,
        IEnumerable<string>? activeDriverPaths = null)
    {
        try
        {
            var errorsDirectory = Path.Combine(gameDirectory, "Errors");
            if (!Directory.Exists(errorsDirectory))
            {
                return false;
            }

            // Caller paths are normalised with Path.GetFullPath into a case-insensitive set so
            // they compare with the full path GetFaultingAmdVulkanModule returns.
            var drivers = activeDriverPaths == null
                ? GetActive32BitVulkanDrivers()
                : new HashSet<string>(activeDriverPaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            // With no known driver nothing can match, so no report is read.
            if (drivers.Count == 0)
            {
                return false;
            }

            // Newest first by write time, and only eight, which bounds the work for folders
            // holding many reports.
            foreach (var report in Directory.EnumerateFiles(errorsDirectory, "*Crash.txt")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(8))
            {
                var info = new FileInfo(report);
                // Empty reports and reports over the cap are skipped before being read.
                if (info.Length <= 0 || info.Length > MaxReportBytes)
                {
                    continue;
                }

                var module = GetFaultingAmdVulkanModule(File.ReadAllText(report), gameExecutable);
                if (module != null && drivers.Contains(module))
                {
                    LauncherLogger.Warning($"DXVK disabled for this launch after confirmed AMD Vulkan driver crash: {report}; {module}");
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or RegexMatchTimeoutException or System.Security.SecurityException)
        {
            LauncherLogger.Warning($"Could not inspect renderer crash history: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Returns the full path of amdvlk32.dll when the report ties the access violation to it within
    /// a d3d9.dll call chain, otherwise null; every check below returns null on failure.
    /// </summary>
    public static string? GetFaultingAmdVulkanModule(string report, string gameExecutable)
    {
        // Counts characters rather than bytes, so for ASCII text it agrees with the file-size
        // check.
        if (report.Length > MaxReportBytes)
        {
            return null;
        }

        // Multiline makes ^ and $ anchor per line; $ matches only before \n, so \r? is needed for
        // CRLF reports.
        var exe = Match(report, @"^Exe:[ \t]*(.+)\r?$");
        if (!exe.Success || !PathEquals(exe.Groups[1].Value.Trim(), gameExecutable))
        {
            return null;
        }

        // First ACCESS_VIOLATION line; group 1 is the offset after the segment, e.g.
        // "0023:6a1b2c3d" gives 0x6A1B2C3D.
        var access = Match(report, @"ACCESS_VIOLATION\)[ \t]+at[ \t]+[0-9a-f]{4}:([0-9a-f]{8})");
        if (!access.Success)
        {
            return null;
        }

        var faultingAddress = uint.Parse(access.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var manualStart = report.IndexOf("Stack Trace (Manual)", StringComparison.OrdinalIgnoreCase);
        var dbghelpStart = report.IndexOf("Stack Trace (Using DBGHELP.DLL)", StringComparison.OrdinalIgnoreCase);
        // Frames are read only from the text between the manual and DBGHELP sections, so both must
        // exist in that order.
        if (manualStart < 0 || dbghelpStart <= manualStart)
        {
            return null;
        }

        // Frame lines hold three hex columns and a DLL path; group 1 is the first column, group 2
        // the module.
        var frames = Regex.Matches(
            report[manualStart..dbghelpStart],
            @"^[ \t]*([0-9a-f]{8})[ \t]+[0-9a-f]{8}[ \t]+[0-9a-f]{4}:[0-9a-f]{8}[ \t]+(.+\.dll)[ \t]*\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant,
            MatchTimeout);
        // The topmost frame's first column must equal the faulting address text, compared
        // case-insensitively.
        if (frames.Count == 0 || !frames[0].Groups[1].Value.Equals(access.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var driverName = frames[0].Groups[2].Value.Trim();
        // Only the file name is checked, so amdvlk32.dll in any folder qualifies.
        if (!Path.GetFileName(driverName).Equals("amdvlk32.dll", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Some frame, not necessarily the top one, must be d3d9.dll in the executable's own
        // folder; a copy elsewhere does not count.
        var gameDirectory = Path.GetDirectoryName(Path.GetFullPath(gameExecutable))!;
        var d3d9 = Path.Combine(gameDirectory, "d3d9.dll");
        if (!frames.Any(frame => PathEquals(frame.Groups[2].Value.Trim(), d3d9)))
        {
            return null;
        }

        // Module list lines of the form "0xSTART - 0xEND path.dll", searched across the whole
        // report.
        var modules = Regex.Matches(
            report,
            @"^0x([0-9a-f]{8})[ \t]+-[ \t]+0x([0-9a-f]{8})[ \t]+(.+\.dll)[ \t]*\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant,
            MatchTimeout);
        // The same path may appear more than once; the first range holding the address wins.
        foreach (Match module in modules)
        {
            if (!PathEquals(module.Groups[3].Value.Trim(), driverName))
            {
                continue;
            }

            var start = uint.Parse(module.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var end = uint.Parse(module.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // End is exclusive: with start 0x6A000000 and end 0x6A200000, 0x6A1B2C3D matches but
            // 0x6A200000 does not.
            if (start <= faultingAddress && faultingAddress < end)
            {
                return Path.GetFullPath(driverName);
            }
        }

        return null;
    }

    /// <summary>
    /// Collects existing driver DLL paths named by Vulkan ICD JSON manifests, found through
    /// per-adapter device keys and the Khronos driver list. A failing manifest is skipped silently;
    /// a registry failure is logged and whatever was gathered is returned.
    /// </summary>
    public static HashSet<string> GetActive32BitVulkanDrivers()
    {
        var manifests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var drivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var base64 = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            using var video = base64.OpenSubKey(@"HARDWARE\DEVICEMAP\VIDEO");
            if (video != null)
            {
                // Values named \Device\VideoN hold kernel registry paths to each adapter's device
                // key.
                foreach (var name in video.GetValueNames().Where(n => n.StartsWith(@"\Device\Video", StringComparison.OrdinalIgnoreCase)))
                {
                    var path = video.GetValue(name) as string;
                    // Stripping the \Registry\Machine\ prefix leaves a path relative to HKLM,
                    // which base64 can open.
                    if (path == null || !path.StartsWith(@"\Registry\Machine\", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using var device = base64.OpenSubKey(path.Substring(@"\Registry\Machine\".Length));
                    // On 64-bit Windows the Wow value names the 32-bit manifest; on 32-bit Windows
                    // the plain value already does.
                    AddManifests(
                        manifests,
                        device?.GetValue(Environment.Is64BitOperatingSystem ? "VulkanDriverNameWow" : "VulkanDriverName"));
                }
            }

            // The 32-bit view maps to WOW6432Node on 64-bit systems, where 32-bit driver manifests
            // are listed.
            using var base32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var khronos = base32.OpenSubKey(@"SOFTWARE\Khronos\Vulkan\Drivers");
            if (khronos != null)
            {
                foreach (var manifest in khronos.GetValueNames())
                {
                    // Manifest paths are the value names; only those with DWORD 0 are kept, since
                    // the Vulkan loader treats nonzero as disabled.
                    if (khronos.GetValue(manifest) is int enabled && enabled == 0)
                    {
                        manifests.Add(manifest);
                    }
                }
            }

            foreach (var manifest in manifests)
            {
                try
                {
                    // Missing manifests and manifests over the cap are skipped.
                    if (!File.Exists(manifest) || new FileInfo(manifest).Length > MaxReportBytes)
                    {
                        continue;
                    }

                    using var document = JsonDocument.Parse(File.ReadAllText(manifest));
                    // A missing ICD or library_path throws KeyNotFoundException and a non-string
                    // value throws InvalidOperationException; the catch below skips that manifest.
                    var libraryPath = document.RootElement
                        .GetProperty("ICD")
                        .GetProperty("library_path")
                        .GetString();
                    if (string.IsNullOrWhiteSpace(libraryPath))
                    {
                        continue;
                    }

                    // A relative library_path resolves against the manifest's folder, e.g.
                    // C:\Drivers\amd.json with .\amdvlk32.dll gives C:\Drivers\amdvlk32.dll.
                    var fullPath = Path.GetFullPath(Path.IsPathRooted(libraryPath)
                        ? libraryPath
                        : Path.Combine(Path.GetDirectoryName(manifest)!, libraryPath));
                    if (File.Exists(fullPath))
                    {
                        drivers.Add(fullPath);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            LauncherLogger.Warning($"Could not identify active 32-bit Vulkan drivers: {ex.Message}");
        }

        return drivers;
    }

    /// <summary>
    /// Accepts REG_SZ as string or REG_MULTI_SZ as string[], dropping blank entries; any other
    /// value type adds nothing.
    /// </summary>
    private static void AddManifests(HashSet<string> paths, object? value)
    {
        if (value is string one && !string.IsNullOrWhiteSpace(one))
        {
            paths.Add(one);
        }
        else if (value is string[] many)
        {
            foreach (var path in many.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                paths.Add(path);
            }
        }
    }

    /// <summary>
    /// Compares normalised full paths case-insensitively; relative inputs resolve against the
    /// current directory, and paths GetFullPath rejects count as unequal.
    /// </summary>
    private static bool PathEquals(string left, string right)
    {
        try
        {
            return Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shared options: case-insensitive, per-line anchors, invariant culture and the common
    /// timeout.
    /// </summary>
    private static Match Match(string text, string pattern) =>
        Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant, MatchTimeout);
}
