using System.IO;
using System.Text.Json;
using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Service for tracking installed components and checking for updates
/// </summary>
public class VersionTrackingService : IVersionTrackingService
{
    /// <summary>
    /// Install records live in %AppData%\RallaNia\installed.json and are cached in memory after the
    /// first load. Every caller shares that one cached object.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Directory prefixes used by manual-download-only content (templates, workspaces, data files).
    /// These must never be direct-installed because:
    ///   - templates/ — Tool Viability Assessment (Forensic Tester) auto-detects installed templates
    ///   - workspaces/ — would overwrite user's personal chart layouts on startup if direct-installed.
    /// </summary>
    private static readonly string[] ManualDownloadPrefixes = ["templates/", "workspaces/"];

    private readonly string _storagePath;
    /// <summary>
    /// Once set, the cache is never refreshed from disk, so outside edits to installed.json are not
    /// seen by this instance.
    /// </summary>
    private InstalledComponents? _cachedComponents;

    public VersionTrackingService()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var updaterDir = Path.Combine(appDataPath, "RallaNia");
        Directory.CreateDirectory(updaterDir);
        _storagePath = Path.Combine(updaterDir, "installed.json");
    }

    /// <summary>
    /// Loads the installed components from storage
    /// </summary>
    public InstalledComponents LoadInstalledComponents()
    {
        if (_cachedComponents is not null)
        {
            return _cachedComponents;
        }

        try
        {
            if (File.Exists(_storagePath))
            {
                var json = File.ReadAllText(_storagePath);
                // Deserialize can return null, for example for a literal "null". The ??= below
                // covers that.
                _cachedComponents = JsonSerializer.Deserialize<InstalledComponents>(json, JsonOptions);
            }
        }
        catch
        {
            // If file is corrupted, start fresh
        }

        // A missing, corrupt or null file yields an empty set. The next save then overwrites the
        // file.
        _cachedComponents ??= new InstalledComponents();
        return _cachedComponents;
    }

    /// <summary>
    /// Saves the installed components to storage
    /// </summary>
    public void SaveInstalledComponents(InstalledComponents installed)
    {
        // The cache is updated before the write. If the write throws, memory holds the new state
        // while disk still holds the old one. Write errors propagate to the caller.
        _cachedComponents = installed;
        var json = JsonSerializer.Serialize(installed, JsonOptions);
        File.WriteAllText(_storagePath, json);
    }

    /// <summary>
    /// Updates the version of a specific component
    /// </summary>
    public void UpdateComponentVersion(string componentId, string version)
    {
        var installed = LoadInstalledComponents();

        // An existing record keeps its Tier and Files. Only the version and date change.
        if (installed.Installed.TryGetValue(componentId, out var existing))
        {
            existing.Version = version;
            // The date is local and has day precision. The yyyy-MM-dd format makes text order
            // equal date order, which the CurrentVersion ordering depends on.
            existing.InstalledDate = DateTime.Now.ToString("yyyy-MM-dd");
        }
        else
        {
            // This overload does not know the tier or the files, so a new record gets PRO and an
            // empty file list.
            installed.Installed[componentId] = new InstalledComponent
            {
                Version = version,
                InstalledDate = DateTime.Now.ToString("yyyy-MM-dd"),
                Tier = "PRO",
                Files = []
            };
        }

        // LastCheck is UTC, while InstalledDate is a local date.
        installed.LastCheck = DateTime.UtcNow;
        SaveInstalledComponents(installed);
    }

    /// <summary>
    /// Updates the version and file list of a specific component during install
    /// </summary>
    public void UpdateComponentVersion(string componentId, string version, SubscriptionTier tier, List<string> files)
    {
        var installed = LoadInstalledComponents();

        // The whole record is replaced, including its tier and file list.
        installed.Installed[componentId] = new InstalledComponent
        {
            Version = version,
            InstalledDate = DateTime.Now.ToString("yyyy-MM-dd"),
            Tier = tier.ToString(),
            Files = files
        };

        installed.LastCheck = DateTime.UtcNow;
        SaveInstalledComponents(installed);
    }

    /// <summary>
    /// Gets the installed version of a component
    /// </summary>
    public string? GetInstalledVersion(string componentId)
    {
        var installed = LoadInstalledComponents();
        return installed.Installed.TryGetValue(componentId, out var component)
            ? component.Version
            : null;
    }

    /// <summary>
    /// Removes a component from the installed list
    /// </summary>
    public bool RemoveComponent(string componentId)
    {
        var installed = LoadInstalledComponents();
        var removed = installed.Installed.Remove(componentId);
        if (removed)
        {
            SaveInstalledComponents(installed);
        }
        return removed;
    }

    /// <summary>
    /// Clears all installed component records (used after uninstall)
    /// </summary>
    public void ClearInstalledComponents()
    {
        // The cache is reset before the file is deleted. Because the cache is non-null, later
        // loads return the empty set without reading disk.
        _cachedComponents = new InstalledComponents();
        if (File.Exists(_storagePath))
        {
            File.Delete(_storagePath);
        }
    }

    /// <summary>
    /// Checks for available updates by comparing the manifest against installed components
    /// </summary>
    public UpdateInfo CheckForUpdates(Manifest manifest)
    {
        // Legacy method - show all components. Use CheckForAutomaticUpdates for filtered results.
        return CheckForAutomaticUpdates(manifest, SubscriptionTier.ATS, null, null);
    }

    /// <summary>
    /// Determines if a component should be included based on user's tier.
    /// Uses one-way escalation: user tier includes all components at or below their level.
    /// </summary>
    private static bool IsIncludedForTier(SubscriptionTier componentTier, SubscriptionTier userTier)
    {
        // This depends on the declaration order of SubscriptionTier. Reordering its members
        // changes which components each tier receives.
        return componentTier <= userTier;
    }

    /// <summary>
    /// Checks for available updates filtered by user tier and verifies files exist
    /// </summary>
    /// <param name="manifest">The remote manifest</param>
    /// <param name="userTier">User's subscription tier</param>
    /// <param name="configReferences">Config reference names extracted from NinjaTrader's Config.xml</param>
    /// <param name="ninjaTraderPath">Path to NinjaTrader installation</param>
    /// <param name="forceReinstall">When true, report all tier-eligible components as needing install</param>
    /// <returns>UpdateInfo with only eligible and available components</returns>
    public UpdateInfo CheckForAutomaticUpdates(Manifest manifest, SubscriptionTier userTier, IReadOnlyList<string>? configReferences = null, string? ninjaTraderPath = null, bool forceReinstall = false)
    {
        var installed = LoadInstalledComponents();

        // CurrentVersion comes from the record with the latest date. Records dated the same day
        // tie, and "0.0.0" is used when nothing is recorded.
        var updateInfo = new UpdateInfo
        {
            CurrentVersion = installed.Installed.Values
                .OrderByDescending(c => c.InstalledDate)
                .FirstOrDefault()?.Version ?? "0.0.0",
            NewVersion = manifest.ToolkitVersion,
            Changelog = manifest.Changelog
        };

        // Convert config references to HashSet for fast lookup
        var configRefsSet = configReferences?.Select(r => r.ToLowerInvariant()).ToHashSet()
            ?? [];

        foreach (var component in manifest.Components)
        {
            // Filter by tier
            if (!IsIncludedForTier(component.SubscriptionTier, userTier))
            {
                continue;
            }

            if (forceReinstall)
            {
                updateInfo.ComponentUpdates.Add(new ComponentUpdate
                {
                    ComponentId = component.Id,
                    ComponentName = component.Name,
                    CurrentVersion = "Force reinstall",
                    NewVersion = component.Version,
                    IsNewInstall = true
                });
                updateInfo.UpdatesAvailable = true;
                continue;
            }

            // Check readiness: config reference + all files exist
            var configFile = component.Files.FirstOrDefault(f => f.AddToConfig);
            // Only the first file marked AddToConfig is checked. Components without one are judged
            // by their recorded version alone.
            bool isReady = true;
            string notReadyReason = "Not installed";

            // The readiness check runs only when the references and the path are both supplied.
            // Otherwise isReady stays true.
            if (configFile is not null && configReferences is not null && !string.IsNullOrEmpty(ninjaTraderPath))
            {
                // File names are lower-cased the same way as the references, so the Config lookup
                // ignores case.
                var fileName = Path.GetFileName(configFile.Path).ToLowerInvariant();
                bool inConfig = configRefsSet.Contains(fileName);
                // Manifest paths use forward slashes and are relative to the NinjaTrader folder.
                bool fileExists = File.Exists(Path.Combine(ninjaTraderPath, configFile.Path.Replace("/", "\\")));

                if (!inConfig || !fileExists)
                {
                    isReady = false;
                    // These texts end up in CurrentVersion and are shown in place of a version
                    // number.
                    notReadyReason = !inConfig && !fileExists ? "Not installed" :
                                     !inConfig ? "Missing from Config" : "File missing";
                }
            }

            var installedVersion = GetInstalledVersion(component.Id);

            // A component that is not ready is offered as a new install even when its recorded
            // version is current. An equal or higher recorded version offers nothing, so
            // downgrades never appear.
            if (!isReady || installedVersion is null)
            {
                updateInfo.ComponentUpdates.Add(new ComponentUpdate
                {
                    ComponentId = component.Id,
                    ComponentName = component.Name,
                    CurrentVersion = notReadyReason,
                    NewVersion = component.Version,
                    IsNewInstall = true
                });
                updateInfo.UpdatesAvailable = true;
            }
            else if (CompareVersions(component.Version, installedVersion) > 0)
            {
                updateInfo.ComponentUpdates.Add(new ComponentUpdate
                {
                    ComponentId = component.Id,
                    ComponentName = component.Name,
                    CurrentVersion = installedVersion,
                    NewVersion = component.Version,
                    IsNewInstall = false
                });
                updateInfo.UpdatesAvailable = true;
            }
        }

        return updateInfo;
    }

    /// <summary>
    /// Checks for available manual bundle (ZIP) updates.
    /// Returns components that are: (1) manual bundles updated on-demand, OR (2) components with
    /// templates/ or workspaces/ files — these directories are never direct-installed by the direct manifest.
    /// Must use this instead of CheckForAutomaticUpdates to reliably detect workspace updates.
    /// </summary>
    public UpdateInfo CheckForManualUpdates(Manifest manifest, SubscriptionTier userTier, bool forceReinstall = false)
    {
        var installed = LoadInstalledComponents();

        var updateInfo = new UpdateInfo
        {
            CurrentVersion = installed.Installed.Values
                .OrderByDescending(c => c.InstalledDate)
                .FirstOrDefault()?.Version ?? "0.0.0",
            NewVersion = manifest.ToolkitVersion,
            Changelog = manifest.Changelog
        };

        // First: always handle manualZips entries (isolated ZIP bundles)
        foreach (var manualZip in manifest.ManualZips)
        {
            // Entries without an Id or a Version are skipped silently.
            if (string.IsNullOrEmpty(manualZip.Id) || string.IsNullOrEmpty(manualZip.Version))
                continue;

            if (!IsIncludedForTier(manualZip.SubscriptionTier, userTier))
                continue;

            if (forceReinstall)
            {
                updateInfo.ComponentUpdates.Add(new ComponentUpdate
                {
                    ComponentId = manualZip.Id,
                    ComponentName = manualZip.Name,
                    CurrentVersion = "Force reinstall",
                    NewVersion = manualZip.Version,
                    IsNewInstall = true
                });
                updateInfo.UpdatesAvailable = true;
            }
            else
            {
                var installedVersion = GetInstalledVersion(manualZip.Id);

                if (installedVersion is null)
                {
                    updateInfo.ComponentUpdates.Add(new ComponentUpdate
                    {
                        ComponentId = manualZip.Id,
                        ComponentName = manualZip.Name,
                        CurrentVersion = "Not installed",
                        NewVersion = manualZip.Version,
                        IsNewInstall = true
                    });
                    updateInfo.UpdatesAvailable = true;
                }
                else if (CompareVersions(manualZip.Version, installedVersion) > 0)
                {
                    updateInfo.ComponentUpdates.Add(new ComponentUpdate
                    {
                        ComponentId = manualZip.Id,
                        ComponentName = manualZip.Name,
                        CurrentVersion = installedVersion,
                        NewVersion = manualZip.Version,
                        IsNewInstall = false
                    });
                    updateInfo.UpdatesAvailable = true;
                }
            }
        }

        // Second: detect updated components that ship templates or workspaces.
        // These are NOT in manualZips, but carry user-visible content that must be listed as updates.
        foreach (var component in manifest.Components)
        {
            if (!IsIncludedForTier(component.SubscriptionTier, userTier))
                continue;

            // One file under templates/ or workspaces/ is enough. Backslashes are normalised first
            // so either separator matches. The automatic check does not exclude these components,
            // so both methods can list the same one.
            bool isManualDownloadOnly = component.Files.Any(f =>
                ManualDownloadPrefixes.Any(prefix =>
                    f.Path.Replace("\\", "/").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));

            // Components with only indicator/strategy files are handled by CheckForAutomaticUpdates
            if (!isManualDownloadOnly)
                continue;

            if (forceReinstall)
            {
                updateInfo.ComponentUpdates.Add(new ComponentUpdate
                {
                    ComponentId = component.Id,
                    ComponentName = component.Name,
                    CurrentVersion = "Force reinstall",
                    NewVersion = component.Version,
                    IsNewInstall = true
                });
                updateInfo.UpdatesAvailable = true;
            }
            else
            {
                var installedVersion = GetInstalledVersion(component.Id);

                if (installedVersion is null)
                {
                    updateInfo.ComponentUpdates.Add(new ComponentUpdate
                    {
                        ComponentId = component.Id,
                        ComponentName = component.Name,
                        CurrentVersion = "Not installed",
                        NewVersion = component.Version,
                        IsNewInstall = true
                    });
                    updateInfo.UpdatesAvailable = true;
                }
                else if (CompareVersions(component.Version, installedVersion) > 0)
                {
                    updateInfo.ComponentUpdates.Add(new ComponentUpdate
                    {
                        ComponentId = component.Id,
                        ComponentName = component.Name,
                        CurrentVersion = installedVersion,
                        NewVersion = component.Version,
                        IsNewInstall = false
                    });
                    updateInfo.UpdatesAvailable = true;
                }
            }
        }

        return updateInfo;
    }

    /// <summary>
    /// Gets the path to the storage file
    /// </summary>
    public string GetStoragePath() => _storagePath;

    /// <summary>
    /// Compares two version strings
    /// </summary>
    /// <returns>Positive if v1 > v2, negative if v1 < v2, zero if equal</returns>
    private static int CompareVersions(string v1, string v2)
    {
        // Parts that are not numbers count as 0, and missing trailing parts count as 0. So "1.2"
        // equals "1.2.0", and "1.10" is greater than "1.9" because 10 - 9 = 1.
        var parts1 = v1.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var parts2 = v2.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();

        var maxLength = Math.Max(parts1.Length, parts2.Length);
        for (int i = 0; i < maxLength; i++)
        {
            var p1 = i < parts1.Length ? parts1[i] : 0;
            var p2 = i < parts2.Length ? parts2[i] : 0;

            if (p1 != p2)
            {
                // Only the sign of this difference is meaningful.
                return p1 - p2;
            }
        }

        return 0;
    }
}
