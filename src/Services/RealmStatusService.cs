/*
 * Asks the status endpoint about one realm and returns the parsed RealmProcessStatus. The call
 * throws on an HTTP error status, an empty JSON result, or Ok being false. All calls share one
 * HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FennoTo.Models;

namespace FennoTo.Services;

// Reads realm process state from the status endpoint.
public static class RealmStatusService
{
    /// <summary>
    /// The shared client has a 5-second timeout, so a slow endpoint makes GetStatusAsync throw
    /// instead of hanging.
    /// </summary>
    internal static readonly HttpClient HttpClient = CreateClient();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FennoTo/1.0.6.19");
        return client;
    }

    public static async Task<RealmProcessStatus> GetStatusAsync(string baseUrl, string realmKey, CancellationToken cancellationToken = default)
    {
        // Uses "&" when baseUrl already has a query string, so the realm and millisecond timestamp
        // parameters append correctly.
        var separator = baseUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        var requestUrl = $"{baseUrl}{separator}realm={Uri.EscapeDataString(realmKey)}&t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        using var response = await HttpClient.GetAsync(requestUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A body of JSON null deserializes to null and is turned into an exception.
        var status = JsonSerializer.Deserialize<RealmProcessStatus>(await response.Content.ReadAsStringAsync(cancellationToken), JsonOptions)
            ?? throw new InvalidDataException("Сервер статуса вернул пустой ответ.");
        if (!status.Ok)
            throw new InvalidDataException(string.IsNullOrWhiteSpace(status.Error) ? "Сервер статуса временно недоступен." : status.Error);
        return status;
    }
}
