using System.Text.Json.Serialization;

namespace TelsaRel.Models;

/// <summary>
/// Represents the remote manifest.json file containing toolkit version and component information
/// </summary>
public class Manifest
{
    [JsonPropertyName("toolkitVersion")]
    public string ToolkitVersion { get; set; } = string.Empty;

    [JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; } = string.Empty;

    [JsonPropertyName("changelog")]
    public string Changelog { get; set; } = string.Empty;

    /// <summary>
    /// File paths use forward slashes and are relative to the NinjaTrader folder.
    /// </summary>
    [JsonPropertyName("components")]
    public List<Component> Components { get; set; } = [];

    /// <summary>
    /// Only CheckForManualUpdates reads these entries.
    /// </summary>
    [JsonPropertyName("manualZips")]
    public List<ManualZip> ManualZips { get; set; } = [];

    [JsonPropertyName("legacyFiles")]
    public List<string> LegacyFiles { get; set; } = [];
}
