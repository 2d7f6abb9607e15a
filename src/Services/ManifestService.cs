/*
 * Fetches the component manifest as JSON from a configurable server base URL and deserializes it
 * into a Manifest, returning null when the request fails or the JSON cannot be parsed.
 * GetServerBaseUrl is also what the download code prefixes to every file path, so it always
 * returns the URL with a trailing slash.
 */
using System.Net.Http;
using System.Text.Json;
using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Service for fetching and parsing the component manifest from the server
/// </summary>
public class ManifestService : IManifestService
{
    private readonly HttpClient _httpClient;
    private readonly ILoggingService _logger;
    private readonly string _serverBaseUrl;

    // Fallback hardcoded URL if not specified
    private const string DefaultServerBaseUrl = "https://assets.example/Releases/Windows/NT-Installer/";
    private const string ManifestFileName = "manifest.json";

    public ManifestService(HttpClient httpClient, ILoggingService loggingService, string? serverBaseUrl = null)
    {
        _httpClient = httpClient;
        _logger = loggingService;
        _serverBaseUrl = serverBaseUrl ?? DefaultServerBaseUrl;
    }

    /// <summary>
    /// Fetch the manifest from the server
    /// </summary>
    public async Task<Manifest?> FetchManifestAsync(CancellationToken cancellationToken = default)
    {
        // Only network and JSON errors are caught; cancellation through the token propagates to
        // the caller.
        try
        {
            var baseUrl = GetServerBaseUrl();
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The Unix-seconds query value makes each fetch a different URL, so caches keyed on
            // the URL do not return an older manifest.
            var manifestUrl = $"{baseUrl}{ManifestFileName}?v={timestamp}";
            _logger.Debug($"Fetching manifest from: {manifestUrl}");

            using var response = await _httpClient.GetAsync(manifestUrl, cancellationToken);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Property names match regardless of case; a JSON literal null yields a null manifest
            // without any error being logged.
            var manifest = JsonSerializer.Deserialize<Manifest>(json, options);
            return manifest;
        }
        catch (HttpRequestException ex)
        {
            _logger.Error($"Network error fetching manifest: {ex.Message}");
            return null;
        }
        catch (JsonException ex)
        {
            _logger.Error($"JSON parsing error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Get the server base URL
    /// </summary>
    public string GetServerBaseUrl()
    {
        // Ensure trailing slash
        if (!_serverBaseUrl.EndsWith('/'))
        {
            return _serverBaseUrl + "/";
        }
        return _serverBaseUrl;
    }
}
