/*
 * Holds an init-only description of one client launch: two executable paths, a mode string, an
 * argument list that defaults to empty, and two feature flags.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;
using FennoTo.Models;

namespace FennoTo.Services;

public sealed class ClientLaunchPlan
{
    public required string ExecutablePath { get; init; }
    public required string GameExecutablePath { get; init; }
    public required string Mode { get; init; }
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();
    public bool UsesVanillaFixes { get; init; }
    public bool UsesDxvk { get; init; }
}
