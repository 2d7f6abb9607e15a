/*
 * Removes installed components that the manifest no longer offers at the user's tier, and
 * separately removes named legacy files from the Custom folder. GetOrphanedComponents only reads
 * state; CleanupOrphanedComponents calls it, deletes each orphan's files, removes the deleted DLLs
 * from Config.xml, and saves the updated installed record. Before Config.xml is edited, a backup
 * copy is made: in the orphan pass whenever the file exists and there is at least one orphan, and
 * in the legacy pass only when DLL references will be removed. Both passes return a CleanupResult
 * whose Success is true only when no errors were collected.
 */
using TelsaRel.Models;

namespace TelsaRel.Services;

public class CleanupService : ICleanupService
{
    private readonly IVersionTrackingService _versionTrackingService;
    private readonly IConfigXmlService _configXmlService;
    private readonly INinjaTraderPathService _pathService;
    private readonly ILoggingService _logger;

    public CleanupService(
        IVersionTrackingService versionTrackingService,
        IConfigXmlService configXmlService,
        INinjaTraderPathService pathService,
        ILoggingService loggingService)
    {
        _versionTrackingService = versionTrackingService;
        _configXmlService = configXmlService;
        _pathService = pathService;
        _logger = loggingService;
    }

    /// <summary>
    /// Each installed id is classified against the manifest. If it appears in Components or
    /// ManualZips with a tier at or below userTier, it is kept. If it appears there only above
    /// userTier, it is TierDowngrade. If it appears in neither list, it is RemovedFromManifest.
    /// Tiers are compared with &lt;=, so the enum's order decides which tier ranks higher, and ids
    /// match regardless of case.
    /// </summary>
    public List<OrphanedComponent> GetOrphanedComponents(
        Manifest manifest,
        string ninjaTraderPath,
        SubscriptionTier userTier)
    {
        var orphanedComponents = new List<OrphanedComponent>();

        // Load installed components
        var installedComponents = _versionTrackingService.LoadInstalledComponents();

        _logger.Debug($"Checking for orphaned components. User tier: {userTier}, Installed components: {installedComponents.Installed.Count}");

        // Build a set of component IDs in the manifest that the user has access to
        var accessibleComponentIds = manifest.Components
            .Where(c => c.SubscriptionTier <= userTier)
            .Select(c => c.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Also include manual zip IDs the user has access to
        var accessibleManualZipIds = manifest.ManualZips
            .Where(z => z.SubscriptionTier <= userTier)
            .Select(z => z.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Check each installed component
        foreach (var (componentId, installedComponent) in installedComponents.Installed)
        {
            // Component is orphaned if:
            // 1. It's not in the manifest at all (removed)
            // 2. It's in the manifest but user's tier doesn't permit access (tier downgrade)

            var isInAccessibleComponents = accessibleComponentIds.Contains(componentId);
            var isInAccessibleManualZips = accessibleManualZipIds.Contains(componentId);

            // An id is kept if it is accessible in either list; both lookups must fail before it
            // is counted as an orphan.
            if (!isInAccessibleComponents && !isInAccessibleManualZips)
            {
                // Determine orphan reason
                OrphanReason reason;

                // Check if it exists in manifest but with higher tier
                var componentExistsInManifest = manifest.Components.Any(c =>
                    c.Id.Equals(componentId, StringComparison.OrdinalIgnoreCase));
                var manualZipExistsInManifest = manifest.ManualZips.Any(z =>
                    z.Id.Equals(componentId, StringComparison.OrdinalIgnoreCase));

                if (componentExistsInManifest)
                {
                    reason = OrphanReason.TierDowngrade;
                    // First is safe to call here because Any has just confirmed a match.
                    var component = manifest.Components.First(c => c.Id.Equals(componentId, StringComparison.OrdinalIgnoreCase));
                    _logger.Debug($"Orphaned (tier downgrade): {componentId} - requires {component.Tier}, user has {userTier}");
                }
                else if (manualZipExistsInManifest)
                {
                    reason = OrphanReason.TierDowngrade;
                    var zip = manifest.ManualZips.First(z => z.Id.Equals(componentId, StringComparison.OrdinalIgnoreCase));
                    _logger.Debug($"Orphaned (tier downgrade): {componentId} - requires {zip.Tier}, user has {userTier}");
                }
                else
                {
                    reason = OrphanReason.RemovedFromManifest;
                    _logger.Debug($"Orphaned (removed from manifest): {componentId}");
                }

                // The file list is copied, so later changes to the loaded installed record do not
                // change this orphan's Files.
                orphanedComponents.Add(new OrphanedComponent
                {
                    Id = componentId,
                    Reason = reason,
                    Files = installedComponent.Files.ToList(),
                    InstalledTier = installedComponent.SubscriptionTier
                });
            }
        }

        _logger.Info($"Found {orphanedComponents.Count} orphaned component(s)");
        return orphanedComponents;
    }

    /// <summary>
    /// Deletes files component by component. A component leaves the installed record only when none
    /// of its file deletions threw. The record is saved at the end even when errors occurred, so
    /// fully removed components are dropped and failed ones remain for the next run.
    /// </summary>
    public CleanupResult CleanupOrphanedComponents(
        Manifest manifest,
        string ninjaTraderPath,
        SubscriptionTier userTier)
    {
        var result = new CleanupResult { Success = true };

        _logger.Info($"Starting cleanup for tier {userTier}...");

        var orphanedComponents = GetOrphanedComponents(manifest, ninjaTraderPath, userTier);

        if (orphanedComponents.Count == 0)
        {
            _logger.Info("No orphaned components to clean up");
            return result;
        }

        // Get Config.xml path and create backup
        var configPath = _pathService.GetConfigXmlPath(ninjaTraderPath);
        // Loaded again here, separately from the copy GetOrphanedComponents read; removals go into
        // this instance, which is the one saved below.
        var installedComponents = _versionTrackingService.LoadInstalledComponents();
        var dllsToRemoveFromConfig = new List<string>();

        // The backup is made before any file is deleted, so it reflects Config.xml as it was
        // before cleanup.
        if (File.Exists(configPath))
        {
            _logger.Info("Creating Config.xml backup before cleanup...");
            var backupPath = _configXmlService.CreateBackup(configPath);
            _logger.Debug($"Backup created: {backupPath}");
        }

        // Clean up each orphaned component
        foreach (var orphaned in orphanedComponents)
        {
            _logger.Info($"Cleaning up orphaned component: {orphaned.Id} (reason: {orphaned.Reason})");
            var deleteFailed = false;

            foreach (var filePath in orphaned.Files)
            {
                try
                {
                    // Construct full path if relative
                    var fullPath = Path.IsPathRooted(filePath)
                        ? filePath
                        : Path.Combine(ninjaTraderPath, filePath);

                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                        result.FilesDeleted++;
                        _logger.Debug($"Deleted file: {fullPath}");

                        // Track DLLs for Config.xml cleanup
                        if (fullPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the bare file name is queued, because RemoveDllReferences
                            // builds each reference by adding ReferencePathPrefix to the name;
                            // only DLLs actually deleted in this run are queued.
                            var dllFileName = Path.GetFileName(fullPath);
                            dllsToRemoveFromConfig.Add(dllFileName);
                        }
                    }
                    else
                    {
                        // A file that is already gone counts neither as deleted nor as an error,
                        // so the component can still be cleared.
                        _logger.Debug($"File already removed: {fullPath}");
                    }
                }
                catch (Exception ex)
                {
                    var errorMsg = $"Failed to delete file {filePath}: {ex.Message}";
                    _logger.Warning(errorMsg);
                    result.Errors.Add(errorMsg);
                    deleteFailed = true;
                }
            }

            // Keep a component whose files are not all gone in installed.json, so the next cleanup retries it
            if (deleteFailed)
            {
                continue;
            }

            // Remove from installed components
            if (installedComponents.Installed.Remove(orphaned.Id))
            {
                _logger.Debug($"Removed {orphaned.Id} from installed.json");
            }

            result.CleanedComponents.Add(orphaned);
            // Only components that reach this point count toward ComponentsRemoved.
            result.ComponentsRemoved++;
        }

        // Remove DLL references from Config.xml
        if (dllsToRemoveFromConfig.Count > 0 && File.Exists(configPath))
        {
            _logger.Info($"Removing {dllsToRemoveFromConfig.Count} DLL reference(s) from Config.xml...");

            // A false result adds an error and makes Success false, but components already dropped
            // from the installed record stay dropped.
            if (_configXmlService.RemoveDllReferences(configPath, dllsToRemoveFromConfig))
            {
                // This counts the names that were submitted, not the elements confirmed as
                // removed.
                result.ConfigReferencesRemoved = dllsToRemoveFromConfig.Count;
                _logger.Info("Config.xml references removed successfully");
            }
            else
            {
                var errorMsg = "Failed to remove some DLL references from Config.xml";
                _logger.Warning(errorMsg);
                result.Errors.Add(errorMsg);
            }
        }

        // Save updated installed components
        _versionTrackingService.SaveInstalledComponents(installedComponents);
        _logger.Info("Updated installed.json");

        // Set success based on errors
        result.Success = result.Errors.Count == 0;

        _logger.Info($"Cleanup complete: {result.ComponentsRemoved} component(s), {result.FilesDeleted} file(s), {result.ConfigReferencesRemoved} Config.xml reference(s)");

        if (result.Errors.Count > 0)
        {
            _logger.Warning($"Cleanup completed with {result.Errors.Count} error(s)");
        }

        return result;
    }

    /// <summary>
    /// Each LegacyFiles entry is a base name that maps to two files in bin\Custom: "OldTool" means
    /// OldTool.cs and OldTool.dll. Blank entries are skipped. Either file may be missing, and a
    /// failed delete is recorded without stopping the loop.
    /// </summary>
    public CleanupResult CleanupLegacyFiles(
        Manifest manifest,
        string ninjaTraderPath)
    {
        var result = new CleanupResult { Success = true };

        if (manifest.LegacyFiles == null || manifest.LegacyFiles.Count == 0)
        {
            _logger.Debug("No legacy files to clean up");
            return result;
        }

        _logger.Info($"Checking for {manifest.LegacyFiles.Count} legacy file(s) to clean up...");

        var configPath = _pathService.GetConfigXmlPath(ninjaTraderPath);
        // Both legacy file paths are built under this folder and checked against it before
        // anything is deleted.
        var customDir = Path.Combine(ninjaTraderPath, "bin", "Custom");
        var dllsToRemoveFromConfig = new List<string>();
        var configBackupCreated = false;

        foreach (var fileName in manifest.LegacyFiles)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                continue;

            // Check for .cs file
            var csFilePath = Path.Combine(customDir, $"{fileName}.cs");
            var dllFilePath = Path.Combine(customDir, $"{fileName}.dll");

            // A name such as "..\x" resolves outside customDir, so both of its files are skipped;
            // a single warning covers the pair.
            if (!IsWithinDirectory(customDir, csFilePath) || !IsWithinDirectory(customDir, dllFilePath))
            {
                _logger.Warning($"Skipping legacy file outside the Custom folder: {fileName}");
                continue;
            }

            if (File.Exists(csFilePath))
            {
                try
                {
                    File.Delete(csFilePath);
                    result.FilesDeleted++;
                    _logger.Info($"Deleted legacy file: {csFilePath}");
                }
                catch (Exception ex)
                {
                    var errorMsg = $"Failed to delete {csFilePath}: {ex.Message}";
                    _logger.Warning(errorMsg);
                    result.Errors.Add(errorMsg);
                }
            }

            // Check for .dll file
            if (File.Exists(dllFilePath))
            {
                try
                {
                    File.Delete(dllFilePath);
                    result.FilesDeleted++;
                    // Only DLLs that were deleted are queued for reference removal, in the
                    // "name.dll" form that ConfigXmlService matches on.
                    dllsToRemoveFromConfig.Add($"{fileName}.dll");
                    _logger.Info($"Deleted legacy file: {dllFilePath}");
                }
                catch (Exception ex)
                {
                    var errorMsg = $"Failed to delete {dllFilePath}: {ex.Message}";
                    _logger.Warning(errorMsg);
                    result.Errors.Add(errorMsg);
                }
            }
        }

        // Remove DLL references from Config.xml
        if (dllsToRemoveFromConfig.Count > 0 && File.Exists(configPath))
        {
            // Create backup before modifying
            if (!configBackupCreated)
            {
                _logger.Info("Creating Config.xml backup before legacy cleanup...");
                // The backup is made only when at least one reference will be removed and
                // Config.xml exists; deleting only .cs files never triggers a backup.
                _configXmlService.CreateBackup(configPath);
                configBackupCreated = true;
            }

            _logger.Info($"Removing {dllsToRemoveFromConfig.Count} legacy DLL reference(s) from Config.xml...");

            if (_configXmlService.RemoveDllReferences(configPath, dllsToRemoveFromConfig))
            {
                result.ConfigReferencesRemoved = dllsToRemoveFromConfig.Count;
                _logger.Info("Legacy Config.xml references removed successfully");
            }
            else
            {
                var errorMsg = "Failed to remove some legacy DLL references from Config.xml";
                _logger.Warning(errorMsg);
                result.Errors.Add(errorMsg);
            }
        }

        result.Success = result.Errors.Count == 0;

        // The summary is logged at Info only when something changed, and at Debug otherwise.
        if (result.FilesDeleted > 0 || result.ConfigReferencesRemoved > 0)
        {
            _logger.Info($"Legacy cleanup complete: {result.FilesDeleted} file(s) deleted, {result.ConfigReferencesRemoved} Config.xml reference(s) removed");
        }
        else
        {
            _logger.Debug("No legacy files found to remove");
        }

        return result;
    }

    /// <summary>
    /// Appending a separator to the base stops a sibling folder from matching by prefix. For
    /// example, with base C:\A\Custom, the path C:\A\Custom2\x.dll does not start with
    /// "C:\A\Custom\". GetFullPath collapses ".." segments before the check, the comparison ignores
    /// case, and a path that GetFullPath rejects returns false.
    /// </summary>
    private static bool IsWithinDirectory(string baseDirectory, string path)
    {
        try
        {
            var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
