/*
 * Downloads the news JSON, turns each titled entry into a LauncherNewsItem and returns the newest
 * ones first. Each entry gets an id taken from a SHA-256 hash of its date and title. That id
 * builds the item's link and is passed to ResolveImage as a fallback key. ResolveImage keeps
 * site-relative image paths that match an allowed pattern. Otherwise it maps the id to a known
 * asset or a default image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FennoTo.Services;

public sealed record LauncherNewsItem(string Title, string Summary, DateTime Date, string Url = "", string Content = "", string ImageUrl = "");

public static class NewsService
{
    public static async Task<IReadOnlyList<LauncherNewsItem>> GetLatestNewsAsync(string newsJsonUrl, int maxItems = 5, CancellationToken cancellationToken = default)
    {
        // The Unix-seconds suffix changes the request URL every second. The result count is
        // clamped to 1..20, so maxItems 0 yields one item and 50 yields twenty.
        return (await LauncherContent.JsonAsync<List<SiteNewsItem>>(newsJsonUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), cancellationToken)).Where(x => !string.IsNullOrWhiteSpace(x.Title)).Select(x =>
        {
            var content = x.Content.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            var identity = x.Date.Trim() + "\n" + x.Title.Trim();
            // The id is the first 16 hex characters of the hash of the trimmed date, a newline and
            // the trimmed title, so the same date and title always give the same id.
            var id = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity))).ToLowerInvariant()[..16];
            var image = ResolveImage(x.Image, id);
            // Content over 2200 characters gives a Summary of its first 2199 plus an ellipsis,
            // 2200 in all. Content keeps the full text. Dates that fail to parse become
            // DateTime.MinValue and sort last.
            return new LauncherNewsItem(x.Title.Trim(), content.Length > 2200 ? content[..2199] + "…" : content, DateTime.TryParse(x.Date, out var date) ? date : DateTime.MinValue, "https://news-site.example/news-view.php?news=" + id, content, image);
        }).OrderByDescending(x => x.Date).Take(Math.Clamp(maxItems, 1, 20)).ToList();
    }

    public static string ResolveImage(string value, string id)
    {
        // A null value becomes empty, matches neither pattern and falls through to the id lookup.
        value = value?.Trim() ?? "";
        // The first pattern allows news-image30.php with a 64-hex file name. The second allows
        // images/ or assets/ paths without "..", case-insensitively. A leading slash is optional
        // and is stripped before joining.
        if (Regex.IsMatch(value, @"^/?news-image30\.php\?file=[a-f0-9]{64}\.(jpg|png|webp)$") ||
            (!value.Contains("..") && Regex.IsMatch(value, @"^/?(?:images|assets)/[A-Za-z0-9_./-]+\.(jpg|jpeg|png|webp)$", RegexOptions.IgnoreCase)))
            return "https://news-site.example/" + value.TrimStart('/');
        // The id is a stable hash of date + title, so only the three known
        // authored assets are resolved instead of guessing.
        var knownAssets = new Dictionary<string, string>
        {
            ["e6bfaafe510c2378"] = "news-gear.jpg",
            ["6fdd41eb8a38a76e"] = "news-mastery.jpg",
            ["f589e793c970c35a"] = "news-browser.png"
        };
        // Ids not in the table get the site's fallback image.
        return knownAssets.TryGetValue(id, out var file)
            ? "https://news-site.example/assets/cinema115/" + file
            : "https://news-site.example/images/forest.png";
    }

    private sealed class SiteNewsItem
    {
        public string Date { get; set; } = "";
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        /// <summary>
        /// Image has no default and may be null, which ResolveImage accepts.
        /// </summary>
        public string Image { get; set; }
    }
}
