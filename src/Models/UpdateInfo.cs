namespace TelsaRel.Models;

/// <summary>
/// Information about available updates
/// </summary>
public class UpdateInfo
{
    /// <summary>Whether any updates are available</summary>
    public bool UpdatesAvailable { get; set; }

    /// <summary>Current installed version</summary>
    public string CurrentVersion { get; set; } = string.Empty;

    /// <summary>New available version</summary>
    public string NewVersion { get; set; } = string.Empty;

    /// <summary>Changelog for the new version</summary>
    public string Changelog { get; set; } = string.Empty;

    /// <summary>List of components with available updates</summary>
    public List<ComponentUpdate> ComponentUpdates { get; set; } = [];
}

/// <summary>
/// Information about an individual component update
/// </summary>
public class ComponentUpdate
{
    public string ComponentId { get; set; } = string.Empty;
    public string ComponentName { get; set; } = string.Empty;
    /// <summary>
    /// This holds either a version or a status text such as "Not installed", "Missing from Config",
    /// "File missing" or "Force reinstall", so it may not parse as a version.
    /// </summary>
    public string CurrentVersion { get; set; } = string.Empty;
    public string NewVersion { get; set; } = string.Empty;
    /// <summary>
    /// True for every status case. False only when an older installed version is recorded.
    /// </summary>
    public bool IsNewInstall { get; set; }
}
