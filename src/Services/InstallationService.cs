using System.Diagnostics;
using System.IO;
using System.Linq;
using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Service for installing components and handling NinjaTrader-specific operations
/// </summary>
public class InstallationService : IInstallationService
{
    private readonly IDownloadService _downloadService;
    private readonly IConfigXmlService _configXmlService;
    private readonly IVersionTrackingService _versionTrackingService;
    private readonly INinjaTraderPathService _pathService;
    private readonly ICleanupService _cleanupService;
    private readonly ILoggingService _logger;

    public InstallationService(
        IDownloadService downloadService,
        IConfigXmlService configXmlService,
        IVersionTrackingService versionTrackingService,
        INinjaTraderPathService pathService,
        ICleanupService cleanupService,
        ILoggingService loggingService)
    {
        _downloadService = downloadService;
        _configXmlService = configXmlService;
        _versionTrackingService = versionTrackingService;
        _pathService = pathService;
        _cleanupService = cleanupService;
        _logger = loggingService;
    }

    /// <summary>
    /// Check if a component tier is included for the user's subscription tier
    /// Tier hierarchy: PRO &lt; ATS
    /// Users get everything in their tier and all lower tiers:
    /// - PRO users: PRO only
    /// - ATS users: PRO + ATS
    /// </summary>
    private static bool IsIncludedForTier(SubscriptionTier componentTier, SubscriptionTier userTier)
    {
        // Relies on the numeric order of SubscriptionTier values. A component is included when its
        // tier is at or below the user's, so any new tier must be placed in the enum by rank.
        return componentTier <= userTier; // Hierarchical comparison using enum values
    }

    /// <summary>
    /// Compare versions - returns true if installed version is >= manifest version
    /// </summary>
    private static bool IsVersionUpToDate(string installedVersion, string manifestVersion)
    {
        // A missing recorded version always means the component is treated as out of date.
        if (string.IsNullOrEmpty(installedVersion))
            return false;

        // When either string fails to parse, such as 1.2-beta, only a case-insensitive exact match
        // counts as up to date.
        try
        {
            // Version needs two to four numeric parts and treats missing parts as lower. So an
            // installed 1.2 counts as older than a manifest 1.2.0 and triggers a reinstall.
            var installed = new Version(installedVersion);
            var manifest = new Version(manifestVersion);
            return installed >= manifest;
        }
        catch
        {
            // If version parsing fails, do string comparison
            return string.Equals(installedVersion, manifestVersion, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Check if a component is actually installed on disk with correct Config.xml reference.
    /// This guards against cases where the tracker says "up to date" but files are missing
    /// (e.g., user manually deleted files, Config.xml edited, cross-machine transfer).
    /// </summary>
    private bool IsComponentActuallyInstalled(Component component, string ninjaTraderPath, string configPath)
    {
        // A component with no files counts as installed. Config.xml references are compared by
        // file name only, and that check is skipped when Config.xml does not exist.
        foreach (var file in component.Files)
        {
            // Manifest paths use forward slashes. They are mapped to Windows separators before
            // combining.
            var diskPath = Path.Combine(ninjaTraderPath, file.Path.Replace("/", "\\"));

            // Check file exists on disk
            if (!File.Exists(diskPath))
            {
                _logger.Debug($"Component {component.Id} missing file: {diskPath}");
                return false;
            }

            // For DLLs with AddToConfig, verify Config.xml still has the reference
            if (file.AddToConfig && File.Exists(configPath))
            {
                var dllName = Path.GetFileName(file.Path);
                var references = _configXmlService.GetAllReferences(configPath);
                if (references == null || !references.Any(r => r.Equals(dllName, StringComparison.OrdinalIgnoreCase)))
                {
                    _logger.Debug($"Component {component.Id} missing Config.xml reference: {dllName}");
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Install components automatically (for supported components like Indicators)
    /// Only installs components included in user's subscription tier (hierarchical)
    /// Only installs components that need updating (version check) unless forceReinstall is true
    /// </summary>
    public async Task<InstallationResult> InstallAutomaticAsync(
        Manifest manifest,
        string ninjaTraderPath,
        SubscriptionTier userTier,
        bool forceReinstall = false,
        IProgress<(int percent, string status)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new InstallationResult();
        var configPath = _pathService.GetConfigXmlPath(ninjaTraderPath);
        var dllsToReference = new List<string>();

        _logger.Info($"Starting automatic installation for {userTier} tier (force={forceReinstall})...");
        _logger.Debug($"NinjaTrader path: {ninjaTraderPath}");
        _logger.Debug($"Config.xml path: {configPath}");

        try
        {
            // Step 1: Clean up orphaned components
            progress?.Report((0, "Checking for orphaned components..."));
            // Cleanup runs before anything is downloaded, so removals happen even when the later
            // downloads fail.
            var cleanupResult = _cleanupService.CleanupOrphanedComponents(manifest, ninjaTraderPath, userTier);
            if (cleanupResult.ComponentsRemoved > 0)
            {
                _logger.Info($"Cleaned up {cleanupResult.ComponentsRemoved} orphaned component(s)");
                progress?.Report((2, $"Removed {cleanupResult.ComponentsRemoved} outdated component(s)..."));
            }

            // Step 2: Clean up legacy files
            progress?.Report((3, "Checking for legacy files..."));
            var legacyResult = _cleanupService.CleanupLegacyFiles(manifest, ninjaTraderPath);
            if (legacyResult.FilesDeleted > 0)
            {
                _logger.Info($"Cleaned up {legacyResult.FilesDeleted} legacy file(s)");
            }

            // Step 3: Load currently installed version info
            var installedComponents = _versionTrackingService.LoadInstalledComponents();

            // Step 4: Build download list and track components to install
            var filesToDownload = new Dictionary<string, string>();
            var componentsToInstall = new List<Component>();

            _logger.Debug($"Processing {manifest.Components.Count} components...");
            foreach (var component in manifest.Components)
            {
                // Check if included in user's tier (hierarchy: PRO < ATS)
                if (!IsIncludedForTier(component.SubscriptionTier, userTier))
                {
                    _logger.Debug($"Skipping {component.Name} (tier: {component.Tier}, user tier: {userTier})");
                    continue;
                }

                // Check if component needs updating (unless forcing reinstall)
                if (!forceReinstall && installedComponents.Installed.TryGetValue(component.Id, out var installed))
                {
                    if (IsVersionUpToDate(installed.Version, component.Version))
                    {
                        // Version matches manifest — but verify files and Config.xml refs are actually on disk
                        if (IsComponentActuallyInstalled(component, ninjaTraderPath, configPath))
                        {
                            _logger.Debug($"Skipping {component.Name} (already up to date: {installed.Version})");
                            continue;
                        }
                        _logger.Info($"Reinstalling {component.Name} (files or Config.xml refs missing despite version match)");
                    }
                    else
                    {
                        _logger.Debug($"Updating {component.Name} from {installed.Version} to {component.Version}");
                    }
                }
                else if (forceReinstall)
                {
                    _logger.Debug($"Force reinstalling {component.Name} ({component.Version})");
                }
                else
                {
                    _logger.Debug($"Installing new component {component.Name} ({component.Version})");
                }

                _logger.Debug($"Including {component.Name} ({component.Files.Count} files)");
                componentsToInstall.Add(component);

                foreach (var file in component.Files)
                {
                    // Build the relative path and destination
                    // Use file.Path directly - it already includes the full path (Indicators/RallaNia/, bin/Custom/, etc.)
                    var relativePath = file.Path;
                    var destinationPath = Path.Combine(ninjaTraderPath, file.Path.Replace("/", "\\"));

                    // A manifest path such as ../x.dll resolves outside the install folder and is
                    // refused. It still counts toward TotalFiles and adds an error, so the run
                    // cannot report success.
                    if (!IsPathInsideFolder(ninjaTraderPath, destinationPath))
                    {
                        _logger.Warning($"Skipping {file.Path}: path resolves outside the NinjaTrader folder");
                        result.TotalFiles++;
                        result.Errors.Add($"Invalid file path in manifest: {file.Path}");
                        continue;
                    }

                    // Keyed by relative path. If two components list the same path, it is fetched
                    // once with the later destination, while TotalFiles counts both occurrences.
                    filesToDownload[relativePath] = destinationPath;
                    result.TotalFiles++;

                    // Track DLLs that need Config.xml references
                    if (file.AddToConfig)
                    {
                        // Only the file name is passed on for the Config.xml reference.
                        dllsToReference.Add(Path.GetFileName(file.Path));
                        _logger.Debug($"Will add to Config.xml: {Path.GetFileName(file.Path)}");
                    }
                }
            }

            _logger.Info($"Components for {userTier} tier: {componentsToInstall.Count}");
            _logger.Info($"Total files to download: {result.TotalFiles}");
            _logger.Info($"DLLs to reference in Config.xml: {dllsToReference.Count}");

            // Create backup of Config.xml before modification (if it exists and we have DLLs to reference)
            if (File.Exists(configPath) && dllsToReference.Count > 0)
            {
                // Taken before any download, so the backup holds Config.xml as it was before this
                // run.
                _logger.Info("Creating Config.xml backup...");
                progress?.Report((3, "Creating Config.xml backup..."));
                var backupPath = _configXmlService.CreateBackup(configPath);
                _logger.Info($"Backup created: {backupPath}");
            }

            // Download all files
            _logger.Info("Starting file downloads...");
            progress?.Report((5, "Downloading files..."));
            // Maps the batch's 0–100 onto 5–90, so 50 becomes 47 and 100 becomes 90. This leaves
            // room for the Config.xml and tracking steps.
            var downloadProgress = new Progress<(int percentComplete, string currentFile)>(p =>
            {
                // Scale progress from 5% to 90%
                var scaledPercent = 5 + (int)(p.percentComplete * 0.85);
                progress?.Report((scaledPercent, $"Downloading {p.currentFile}..."));
            });

            var successfulFiles = await _downloadService.DownloadFilesAsync(filesToDownload, downloadProgress, cancellationToken);
            result.InstalledFiles = successfulFiles;
            result.SuccessfulFiles = successfulFiles.Count;

            _logger.Info($"Downloaded {result.SuccessfulFiles} of {result.TotalFiles} files");

            // Update Config.xml with the references of the DLLs that arrived
            dllsToReference.RemoveAll(dll => !filesToDownload.Any(f => Path.GetFileName(f.Key) == dll && successfulFiles.Contains(f.Value)));
            // Only DLLs whose file actually arrived remain, matched by file name. If none did,
            // Config.xml is left untouched even though a backup was made.
            if (dllsToReference.Count > 0)
            {
                _logger.Info("Updating Config.xml with DLL references...");
                progress?.Report((92, "Updating Config.xml..."));

                var configUpdateSuccess = _configXmlService.AddDllReferences(configPath, dllsToReference);
                if (!configUpdateSuccess)
                {
                    _logger.Error("Failed to update Config.xml with DLL references");
                    result.Errors.Add("Failed to update Config.xml with DLL references");
                }
                else
                {
                    _logger.Info("Config.xml updated successfully");
                }
            }

            // Update version tracking for each installed component
            _logger.Info("Updating version tracking...");
            progress?.Report((95, "Updating version info..."));

            // Track every component selected for installation
            foreach (var component in componentsToInstall)
            {
                // Tracking is updated for every selected component, even when some of its files
                // failed. The next run's version check then passes, and
                // IsComponentActuallyInstalled is what finds the missing files.
                var filePaths = component.Files.Select(f => f.Path.Replace("/", "\\")).ToList();
                _versionTrackingService.UpdateComponentVersion(
                    component.Id,
                    component.Version,
                    component.SubscriptionTier,
                    filePaths);
            }

            // Update metadata
            var metadata = _versionTrackingService.LoadInstalledComponents();
            // Reloaded here instead of reusing installedComponents, which was read before the
            // version updates above.
            metadata.NinjaTraderPath = ninjaTraderPath;
            metadata.LastCheck = DateTime.UtcNow;
            _versionTrackingService.SaveInstalledComponents(metadata);

            progress?.Report((100, "Installation complete!"));

            // Success needs every counted file downloaded and no errors. A failed Config.xml
            // update alone makes the run unsuccessful.
            result.Success = result.SuccessfulFiles == result.TotalFiles && result.Errors.Count == 0;
            result.Message = result.Success
                ? $"Successfully installed {result.SuccessfulFiles} files."
                : $"Installed {result.SuccessfulFiles} of {result.TotalFiles} files with {result.Errors.Count} error(s).";

            _logger.Info($"Installation complete: {result.Message}");
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the result rather than rethrown. Files already
            // downloaded and cleanup already done stay in place.
            _logger.Info("Installation was cancelled by user");
            result.Success = false;
            result.Message = "Installation was cancelled.";
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Installation failed with exception", ex);
            result.Success = false;
            result.Message = $"Installation failed: {ex.Message}";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Download manual components (Templates and Workspaces) to staging folder
    /// Only downloads components included in user's subscription tier (hierarchical)
    /// </summary>
    public async Task<InstallationResult> DownloadManualZipsAsync(
        Manifest manifest,
        string stagingFolder,
        SubscriptionTier userTier,
        IProgress<(int percent, string status)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new InstallationResult();

        _logger.Info($"Starting manual download for {userTier} tier...");
        _logger.Debug($"Staging folder: {stagingFolder}");

        try
        {
            // Ensure staging folder exists
            Directory.CreateDirectory(stagingFolder);

            // Build download list - all Templates and Workspaces from manifest
            var filesToDownload = new Dictionary<string, string>();
            var zipsToTrack = new List<ManualZip>();

            // First, build the download list (all Templates and Workspaces)
            _logger.Debug($"Processing {manifest.ManualZips.Count} manual zips...");

            // Add zips from manifest (old-style format)
            foreach (var zip in manifest.ManualZips)
            {
                // Check if included in user's tier (hierarchy: PRO < ATS)
                if (!IsIncludedForTier(zip.SubscriptionTier, userTier))
                {
                    _logger.Debug($"Skipping {zip.Name} (tier: {zip.Tier}, user tier: {userTier})");
                    continue;
                }

                var relativePath = zip.Path;
                // Manual zip paths drop everything up to and including manual/, so
                // manual/templates/a.zip lands at staging\templates\a.zip.
                var relativePathAfterPrefix = GetRelativePathAfterPrefix(zip.Path, "manual/");
                var destinationPath = Path.Combine(stagingFolder, relativePathAfterPrefix.Replace("/", "\\"));
                if (!IsPathInsideFolder(stagingFolder, destinationPath))
                {
                    _logger.Warning($"Skipping {zip.Path}: path resolves outside the staging folder");
                    result.TotalFiles++;
                    result.Errors.Add($"Invalid file path in manifest: {zip.Path}");
                    continue;
                }
                var destinationDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                filesToDownload[relativePath] = destinationPath;
                zipsToTrack.Add(zip);
                result.TotalFiles++;
            }

            // Also add templates/workspaces from components that come from this folder
            var componentsToTrack = new List<Component>();
            foreach (var component in manifest.Components)
            {
                // Check if included in user's tier
                if (!IsIncludedForTier(component.SubscriptionTier, userTier))
                    continue;

                foreach (var file in component.Files)
                {
                    if (IsManualDownloadFile(file.Path))
                    {
                        var relativePath = file.Path;
                        // Component files keep their full relative path under the staging folder,
                        // so templates/a.xml lands at staging\templates\a.xml.
                        var destinationPath = Path.Combine(stagingFolder, file.Path.Replace("/", "\\"));
                        if (!IsPathInsideFolder(stagingFolder, destinationPath))
                        {
                            _logger.Warning($"Skipping {file.Path}: path resolves outside the staging folder");
                            result.TotalFiles++;
                            result.Errors.Add($"Invalid file path in manifest: {file.Path}");
                            continue;
                        }
                        var destinationDir = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(destinationDir))
                        {
                            Directory.CreateDirectory(destinationDir);
                        }

                        filesToDownload[relativePath] = destinationPath;
                        // Added once per matching file. The Distinct call below collapses the
                        // repeats.
                        componentsToTrack.Add(component);
                        result.TotalFiles++;
                    }
                }
            }

            _logger.Info($"Manual zips for {userTier} tier: {zipsToTrack.Count}");
            _logger.Info($"Total files to download: {result.TotalFiles}");

            // Download all files
            _logger.Info("Starting file downloads...");
            progress?.Report((5, "Downloading files..."));

            var downloadProgress = new Progress<(int percentComplete, string currentFile)>(p =>
            {
                // Scale progress from 5% to 90%
                var scaledPercent = 5 + (int)(p.percentComplete * 0.85);
                progress?.Report((scaledPercent, $"Downloading {p.currentFile}..."));
            });

            var successfulFiles = await _downloadService.DownloadFilesAsync(filesToDownload, downloadProgress, cancellationToken);
            result.InstalledFiles = successfulFiles;
            result.SuccessfulFiles = successfulFiles.Count;

            _logger.Info($"Downloaded {result.SuccessfulFiles} of {result.TotalFiles} files");

            // Update version tracking for downloaded manual components (old-style ManualZips format)
            _logger.Info("Updating version tracking...");
            progress?.Report((92, "Updating version info..."));

            foreach (var zip in zipsToTrack)
            {
                // Only track zips that carry an ID and version in the manifest
                if (!string.IsNullOrEmpty(zip.Id) && !string.IsNullOrEmpty(zip.Version))
                {
                    // Zips without an Id or Version are downloaded but never tracked.
                    _versionTrackingService.UpdateComponentVersion(
                        zip.Id,
                        zip.Version,
                        zip.SubscriptionTier,
                        new List<string> { zip.Path });
                }
            }

            // Track modern Component-based manual files (Templates / Workspaces).
            foreach (var component in componentsToTrack.Distinct())
            {
                var filePaths = component.Files
                    .Where(f => IsManualDownloadFile(f.Path))
                    .Select(f => f.Path.Replace("/", "\\"))
                    .ToList();

                _versionTrackingService.UpdateComponentVersion(
                    component.Id,
                    component.Version,
                    component.SubscriptionTier,
                    filePaths);
            }

            // Update metadata
            var metadata = _versionTrackingService.LoadInstalledComponents();
            metadata.LastCheck = DateTime.UtcNow;
            _versionTrackingService.SaveInstalledComponents(metadata);

            progress?.Report((100, "Download complete!"));

            // Compares only file counts. Rejected paths still count in TotalFiles, so they also
            // make this false.
            result.Success = result.SuccessfulFiles == result.TotalFiles;
            result.Message = result.Success
                ? $"Successfully downloaded {result.SuccessfulFiles} files to {stagingFolder}"
                : $"Downloaded {result.SuccessfulFiles} of {result.TotalFiles} files.";

            _logger.Info($"Download complete: {result.Message}");
            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.Info("Download was cancelled by user");
            result.Success = false;
            result.Message = "Download was cancelled.";
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Download failed with exception", ex);
            result.Success = false;
            result.Message = $"Download failed: {ex.Message}";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Folder prefixes that indicate a file should be downloaded to the staging folder for manual installation.
    /// Any file path starting with one of these prefixes will be downloaded manually by the user.
    /// </summary>
    private static readonly string[] ManualDownloadPrefixes = { "templates/", "workspaces/" };

    /// <summary>
    /// Check if a file path is in a prefix folder that should be downloaded manually
    /// </summary>
    private static bool IsManualDownloadFile(string path)
    {
        // Backslashes are normalized first. The prefix must start the path, in any case, so
        // Templates\a.xml matches but bin/templates/a.xml does not.
        var normalizedPath = path.Replace("\\", "/");
        return ManualDownloadPrefixes.Any(prefix =>
            normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Check that a resolved path lies within the given base folder
    /// </summary>
    private static bool IsPathInsideFolder(string baseFolder, string candidatePath)
    {
        if (string.IsNullOrEmpty(candidatePath))
            return false;

        // An empty base folder means the current directory.
        var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        var candidateFull = Path.GetFullPath(candidatePath);
        // Both paths are made absolute first, so .. segments are resolved. C:\App\..\x.dll against
        // C:\App gives ..\x.dll and is refused. The base folder itself (.) is refused too, and a
        // rooted result means another drive. A name like ..a.dll does not start with ..\ and
        // passes.
        var relative = Path.GetRelativePath(baseFull, candidateFull);

        return relative != "."
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
            && !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// Extract the relative path after a specific prefix folder
    /// </summary>
    private static string GetRelativePathAfterPrefix(string path, string prefix)
    {
        var normalizedPath = path.Replace("\\", "/");
        // The prefix may appear anywhere, and its first occurrence is used. Without it only the
        // file name is kept, so x/y/a.zip becomes a.zip.
        var prefixIndex = normalizedPath.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (prefixIndex >= 0)
        {
            return normalizedPath.Substring(prefixIndex + prefix.Length);
        }
        return Path.GetFileName(path);
    }

    /// <summary>
    /// Check if NinjaTrader is currently running
    /// </summary>
    public bool IsNinjaTraderRunning()
    {
        // Matched by process name, without the .exe extension.
        var processes = Process.GetProcessesByName("NinjaTrader");
        return processes.Length > 0;
    }

    /// <summary>
    /// Get the default staging folder for manual downloads
    /// </summary>
    public string GetDefaultStagingFolder()
    {
        // The folder is not created here. DownloadManualZipsAsync creates whatever staging folder
        // it is given.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userProfile, "Downloads", "RallaNia");
    }
}
