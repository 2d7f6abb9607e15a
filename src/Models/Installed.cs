using System.Text.Json.Serialization;

namespace TelsaRel.Models;

/// <summary>
/// Tracks installed components and their versions (stored locally)
/// </summary>
public class InstalledComponents
{
    [JsonPropertyName("ntPath")]
    public string NinjaTraderPath { get; set; } = string.Empty;

    [JsonPropertyName("lastCheck")]
    public DateTime LastCheck { get; set; }

    /// <summary>
    /// Keys are component ids. The default dictionary comparer makes them case-sensitive.
    /// </summary>
    [JsonPropertyName("installed")]
    public Dictionary<string, InstalledComponent> Installed { get; set; } = [];
}

/// <summary>
/// Information about an installed component
/// </summary>
public class InstalledComponent
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Holds a local date in yyyy-MM-dd form, and update checks order records by it as text.
    /// </summary>
    [JsonPropertyName("installedDate")]
    public string InstalledDate { get; set; } = string.Empty;

    /// <summary>
    /// Unknown or empty tier text reads back as PRO through SubscriptionTier.
    /// </summary>
    [JsonPropertyName("tier")]
    public string Tier { get; set; } = "PRO";

    [JsonPropertyName("files")]
    public List<string> Files { get; set; } = [];

    /// <summary>
    /// Parses the Tier string into a SubscriptionTier enum value
    /// </summary>
    [JsonIgnore]
    public SubscriptionTier SubscriptionTier =>
        Enum.TryParse<SubscriptionTier>(Tier, ignoreCase: true, out var tier) ? tier : SubscriptionTier.PRO;
}
