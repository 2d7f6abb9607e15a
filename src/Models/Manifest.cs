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

/// <summary>
/// A component whose files are installed into the NinjaTrader folder
/// </summary>
public class Component
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("tier")]
    public string Tier { get; set; } = "PRO";

    [JsonPropertyName("files")]
    public List<ComponentFile> Files { get; set; } = [];

    /// <summary>
    /// Parses the Tier string into a SubscriptionTier enum value
    /// </summary>
    [JsonIgnore]
    public SubscriptionTier SubscriptionTier =>
        Enum.TryParse<SubscriptionTier>(Tier, ignoreCase: true, out var tier) ? tier : SubscriptionTier.PRO;
}

/// <summary>
/// A file of a component
/// </summary>
public class ComponentFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// True for a DLL that needs a reference in NinjaTrader's Config.xml
    /// </summary>
    [JsonPropertyName("addToConfig")]
    public bool AddToConfig { get; set; }
}

/// <summary>
/// A bundle downloaded to the staging folder for the user to import by hand
/// </summary>
public class ManualZip
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("tier")]
    public string Tier { get; set; } = "PRO";

    /// <summary>
    /// Parses the Tier string into a SubscriptionTier enum value
    /// </summary>
    [JsonIgnore]
    public SubscriptionTier SubscriptionTier =>
        Enum.TryParse<SubscriptionTier>(Tier, ignoreCase: true, out var tier) ? tier : SubscriptionTier.PRO;
}
