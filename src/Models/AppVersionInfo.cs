/*
 * Maps the camelCase keys of a JSON version record onto properties through JsonPropertyName. A key
 * missing from the JSON leaves its string as empty rather than null.
 */
using System.Text.Json.Serialization;

namespace TelsaRel.Models;

/// <summary>
/// Version information for self-updater checks
/// </summary>
public class AppVersionInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("changelog")]
    public string Changelog { get; set; } = string.Empty;

    /// <summary>
    /// A record without this key reads as 8.0.0 instead of empty.
    /// </summary>
    [JsonPropertyName("minDotNetVersion")]
    public string MinDotNetVersion { get; set; } = "8.0.0";

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}
