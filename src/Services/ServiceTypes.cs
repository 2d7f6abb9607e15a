namespace TelsaRel.Services;

/// <summary>
/// Event args for updates found
/// </summary>
public class UpdatesFoundEventArgs : EventArgs
{
    public int UpdateCount { get; init; }
    public List<string> ComponentNames { get; init; } = new();
}

/// <summary>
/// Event args for app updates found (special handling required)
/// </summary>
public class AppUpdateFoundEventArgs : EventArgs
{
    public string Version { get; init; } = string.Empty;
    public string Changelog { get; init; } = string.Empty;
    public Models.AppVersionInfo? VersionInfo { get; init; }
}

/// <summary>
/// Why an installed component is no longer wanted
/// </summary>
public enum OrphanReason
{
    RemovedFromManifest,
    TierDowngrade
}

/// <summary>
/// Represents an orphaned component that needs cleanup
/// </summary>
public class OrphanedComponent
{
    public string Id { get; set; } = string.Empty;
    public List<string> Files { get; set; } = new();
    public OrphanReason Reason { get; set; }
    public Models.SubscriptionTier InstalledTier { get; set; }
}

/// <summary>
/// Result of cleanup operation
/// </summary>
public class CleanupResult
{
    public bool Success { get; set; }
    public int ComponentsRemoved { get; set; }
    public int FilesDeleted { get; set; }
    public int ConfigReferencesRemoved { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<OrphanedComponent> CleanedComponents { get; set; } = new();
}
