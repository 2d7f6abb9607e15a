using System.Text.Json.Serialization;

namespace TelsaRel.Models;

/// <summary>
/// How components reach the user: installed into NinjaTrader, or downloaded to the staging folder
/// </summary>
public enum InstallMode
{
    Automatic,
    Manual
}

/// <summary>
/// User settings stored in %AppData%\RallaNia\settings.json
/// </summary>
public class UserSettings
{
    [JsonPropertyName("selectedTier")]
    public SubscriptionTier SelectedTier { get; set; } = SubscriptionTier.PRO;

    [JsonPropertyName("selectedMode")]
    public InstallMode SelectedMode { get; set; } = InstallMode.Automatic;

    [JsonPropertyName("runAtStartup")]
    public bool RunAtStartup { get; set; }

    [JsonPropertyName("startMinimized")]
    public bool StartMinimized { get; set; }

    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; } = true;

    [JsonPropertyName("autoCheckUpdates")]
    public bool AutoCheckUpdates { get; set; } = true;

    [JsonPropertyName("updateCheckIntervalMinutes")]
    public int UpdateCheckIntervalMinutes { get; set; } = 60;

    [JsonPropertyName("showUpdateNotifications")]
    public bool ShowUpdateNotifications { get; set; } = true;

    /// <summary>
    /// Base URL of the update server; null keeps the services' own defaults
    /// </summary>
    [JsonPropertyName("serverBaseUrl")]
    public string? ServerBaseUrl { get; set; }
}
