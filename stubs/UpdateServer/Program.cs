// Stand-in for the launcher's servers, not the real ones: it serves the files of one folder as the
// update source, the client archive host and the news feed, and answers /status?realm=KEY as the
// realm status server with the online states given on its command line.
using Microsoft.Extensions.FileProviders;

namespace FennoTo.Stubs;

public static class UpdateServer
{
    // UpdateServer <folder> [--urls http://127.0.0.1:PORT] [KEY=true|false ...]
    public static void Main(string[] args)
    {
        if (args.Length == 0 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: UpdateServer <folder> [--urls http://127.0.0.1:PORT] [KEY=true|false ...]");
            Environment.Exit(2);
        }
        var urls = args.SkipWhile(arg => arg != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
        var realms = args.Skip(1).Where(arg => arg.Contains('=') && !arg.StartsWith("--"))
            .Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => bool.Parse(pair[1]));
        Create(args[0], realms, urls).Run();
    }

    public static WebApplication Create(string folder, IReadOnlyDictionary<string, bool> realms, string urls)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();
        // Static files do the HTTP work: GET and HEAD, Content-Length, a strong ETag, Range and
        // If-Range; the query string does not change the file, and nothing is compressed.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        });
        app.MapGet("/status", (string? realm) => realm is not null && realms.TryGetValue(realm, out var online)
            ? Results.Json(new { ok = true, online, realm })
            : Results.Json(new { ok = false, error = "Unknown realm: " + realm }));
        return app;
    }
}
