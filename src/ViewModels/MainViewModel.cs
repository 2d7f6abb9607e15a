/*
 * Drives the main window: it holds the chosen NinjaTrader folder, tier and mode, fetches the
 * manifest for each check or install, and fills Updates from the version-tracking service.
 * Automatic mode also reads the Config.xml references so the check can judge readiness; Manual
 * mode goes by records alone. InstallAsync runs the installation service and then re-runs
 * CheckForUpdatesAsync so the list shows the new state. UpdateAppAsync downloads the updater's
 * installer to the temp folder and passes it to LaunchInstallerAndExit.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelsaRel.Models;
using TelsaRel.Services;

namespace TelsaRel.ViewModels;

/// <summary>
/// View model of the main window: the NinjaTrader folder, update checks, installs and the updater's own update
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly INinjaTraderPathService _pathService;
    private readonly IManifestService _manifestService;
    private readonly IConfigXmlService _configXmlService;
    private readonly IVersionTrackingService _versionTrackingService;
    private readonly IInstallationService _installationService;
    private readonly IAppUpdateService _appUpdateService;
    private readonly ILoggingService _logger;

    /// <summary>
    /// Empty, not null, when no folder was found at construction; automatic installs refuse to
    /// start while it is empty.
    /// </summary>
    [ObservableProperty]
    private string _ninjaTraderPath;

    /// <summary>
    /// Never initialised, so it starts at the first enum value, PRO; _selectedMode likewise starts
    /// at Automatic.
    /// </summary>
    [ObservableProperty]
    private SubscriptionTier _selectedTier;

    [ObservableProperty]
    private InstallMode _selectedMode;

    [ObservableProperty]
    private bool _forceReinstall;

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private bool _appUpdateAvailable;

    [ObservableProperty]
    private string _appUpdateVersion = string.Empty;

    [ObservableProperty]
    private string _appUpdateChangelog = string.Empty;

    /// <summary>
    /// Updates found by the last check
    /// </summary>
    public ObservableCollection<ComponentUpdate> Updates { get; } = [];

    /// <summary>
    /// Every enum value in declaration order, for the view's choices: PRO then ATS, and Automatic
    /// then Manual.
    /// </summary>
    public SubscriptionTier[] Tiers { get; } = Enum.GetValues<SubscriptionTier>();

    public InstallMode[] Modes { get; } = Enum.GetValues<InstallMode>();

    public MainViewModel(
        INinjaTraderPathService pathService,
        IManifestService manifestService,
        IConfigXmlService configXmlService,
        IVersionTrackingService versionTrackingService,
        IInstallationService installationService,
        IAppUpdateService appUpdateService,
        ILoggingService loggingService)
    {
        _pathService = pathService;
        _manifestService = manifestService;
        _configXmlService = configXmlService;
        _versionTrackingService = versionTrackingService;
        _installationService = installationService;
        _appUpdateService = appUpdateService;
        _logger = loggingService;

        // Taken straight from the path service without ValidatePath, unlike paths set through
        // SetNinjaTraderPath.
        _ninjaTraderPath = _pathService.GetNinjaTraderPath() ?? string.Empty;
    }

    /// <summary>
    /// Keeps a folder that looks like a NinjaTrader 8 user folder; anything else leaves the path as it was
    /// </summary>
    public void SetNinjaTraderPath(string path)
    {
        // A rejected path leaves NinjaTraderPath unchanged, so a bad pick never replaces a good
        // folder.
        if (!_pathService.ValidatePath(path))
        {
            StatusMessage = $"Not a NinjaTrader 8 folder (no bin, templates or Config.xml): {path}";
            return;
        }

        NinjaTraderPath = path;
        // A OneDrive path is still accepted; only the status text differs.
        StatusMessage = _pathService.IsOneDrivePath(path)
            ? "Warning: this folder is inside OneDrive, which may lock or sync NinjaTrader's files."
            : $"NinjaTrader 8 folder: {path}";
        _logger.Info($"NinjaTrader path set: {path}");
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        StatusMessage = "Checking for updates...";
        var manifest = await _manifestService.FetchManifestAsync();
        // On failure the previous Updates list and app-update fields are left as they were.
        if (manifest == null)
        {
            StatusMessage = "Could not reach the update server.";
            return;
        }

        UpdateInfo updateInfo;
        if (SelectedMode == InstallMode.Automatic)
        {
            // Stays null when no folder is set or its Config.xml is absent, so the check runs
            // without reference information.
            IReadOnlyList<string>? dllReferences = null;
            if (!string.IsNullOrEmpty(NinjaTraderPath))
            {
                var configPath = _pathService.GetConfigXmlPath(NinjaTraderPath);
                if (File.Exists(configPath))
                {
                    dllReferences = _configXmlService.GetAllReferences(configPath);
                }
            }

            updateInfo = _versionTrackingService.CheckForAutomaticUpdates(manifest, SelectedTier, dllReferences, NinjaTraderPath, ForceReinstall);
        }
        else
        {
            // Manual mode ignores the NinjaTrader folder entirely.
            updateInfo = _versionTrackingService.CheckForManualUpdates(manifest, SelectedTier, ForceReinstall);
        }

        // Updates has only a getter, so the same collection instance is cleared and refilled.
        Updates.Clear();
        foreach (var update in updateInfo.ComponentUpdates)
        {
            Updates.Add(update);
        }
        StatusMessage = Updates.Count == 0 ? "All components are up to date." : $"{Updates.Count} update(s) available.";

        // The updater's own check runs after the status is set and never changes it; a null result
        // clears the version and changelog to empty strings.
        var appUpdate = await _appUpdateService.CheckForUpdateAsync();
        AppUpdateAvailable = appUpdate != null;
        AppUpdateVersion = appUpdate?.Version ?? string.Empty;
        AppUpdateChangelog = appUpdate?.Changelog ?? string.Empty;
    }

    /// <summary>
    /// Installs into NinjaTrader (Automatic) or downloads to the staging folder (Manual); InstallCancelCommand cancels it
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task InstallAsync(CancellationToken cancellationToken)
    {
        // Only Automatic mode needs a folder and a closed NinjaTrader; Manual downloads go ahead
        // without either.
        if (SelectedMode == InstallMode.Automatic)
        {
            if (string.IsNullOrEmpty(NinjaTraderPath))
            {
                StatusMessage = "Select the NinjaTrader 8 folder first.";
                return;
            }
            if (_installationService.IsNinjaTraderRunning())
            {
                StatusMessage = "Close NinjaTrader before installing.";
                return;
            }
        }

        var manifest = await _manifestService.FetchManifestAsync();
        if (manifest == null)
        {
            StatusMessage = "Could not reach the update server.";
            return;
        }

        // Progress<T> posts its callback to the synchronization context captured here, so the
        // service's reports reach these properties on the thread that started the command.
        var progress = new Progress<(int percent, string status)>(p =>
        {
            ProgressPercent = p.percent;
            StatusMessage = p.status;
        });
        var result = SelectedMode == InstallMode.Automatic
            ? await _installationService.InstallAutomaticAsync(manifest, NinjaTraderPath, SelectedTier, ForceReinstall, progress, cancellationToken)
            : await _installationService.DownloadManualZipsAsync(manifest, _installationService.GetDefaultStagingFolder(), SelectedTier, progress, cancellationToken);

        // The re-check empties Updates after a complete install but overwrites StatusMessage, so
        // the install result is restored afterward; swapping these two lines would hide the
        // result.
        await CheckForUpdatesAsync();
        StatusMessage = result.Message;
    }

    [RelayCommand]
    private async Task UpdateAppAsync()
    {
        // Checks again instead of trusting AppUpdateVersion, so a stale flag cannot start a
        // download.
        var versionInfo = await _appUpdateService.CheckForUpdateAsync();
        if (versionInfo == null)
        {
            StatusMessage = "The updater is up to date.";
            return;
        }

        // The last segment of the download URL becomes the file name; for example a URL ending in
        // /Setup.cmd gives Setup.cmd inside the temp folder.
        var installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(versionInfo.DownloadUrl));
        var progress = new Progress<int>(p => ProgressPercent = p);
        if (!await _appUpdateService.DownloadUpdateAsync(versionInfo, installerPath, progress))
        {
            StatusMessage = "The updater's download failed; see the log.";
            return;
        }

        // Reached only after a successful download.
        _appUpdateService.LaunchInstallerAndExit(installerPath);
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        _logger.OpenLogFolder();
    }
}
