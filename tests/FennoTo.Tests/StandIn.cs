/*
 * Pairs a running stub server with the temporary folder it serves, so one StartAsync call sets up
 * both and disposing tears down both.
 */
using FennoTo.Stubs;
using Microsoft.AspNetCore.Builder;

namespace FennoTo.Tests;

// Starts the stubs/ stand-in in-process on a free loopback port, serving a temporary folder.
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication app;
    public TempFolder Files { get; }
    public string Url { get; }

    private StandIn(WebApplication app, TempFolder files, string url) { this.app = app; Files = files; Url = url; }

    public static async Task<StandIn> StartAsync(Dictionary<string, bool>? realms = null)
    {
        var files = new TempFolder();
        var app = UpdateServer.Create(files.Root, realms ?? [], "http://127.0.0.1:0");
        await app.StartAsync();
        // The address is read only after StartAsync because that is when it holds the port
        // actually bound in place of 0.
        return new StandIn(app, files, app.Urls.First());
    }

    public async ValueTask DisposeAsync()
    {
        // The server is stopped before its folder is deleted, so nothing is served from files that
        // are being removed.
        await app.StopAsync();
        await app.DisposeAsync();
        Files.Dispose();
    }
}
