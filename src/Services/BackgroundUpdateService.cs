/*
 * Runs update checks on a threading timer. Each check fetches the manifest, reads the Config.xml
 * DLL references when an install folder is found, asks the version tracking service for component
 * updates for the current tier, and then asks the app update service for a newer app. Results go
 * out through the UpdatesFound and AppUpdateFound events rather than as return values. Start and
 * Stop turn the timer on and off. CheckNowAsync can also be called directly, and a call made while
 * _isChecking is set returns at once.
 */
using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Background service that periodically checks for updates
/// </summary>
public class BackgroundUpdateService : IBackgroundUpdateService, IDisposable
{
    private readonly IManifestService _manifestService;
    private readonly IVersionTrackingService _versionTrackingService;
    private readonly INinjaTraderPathService _pathService;
    private readonly IConfigXmlService _configXmlService;
    private readonly IAppUpdateService _appUpdateService;
    private readonly ILoggingService _logger;

    /// <summary>
    /// Created by Start and disposed by Stop; it is null whenever the service is not running.
    /// </summary>
    private System.Threading.Timer? _timer;
    private bool _isRunning;
    /// <summary>
    /// Set for the length of one CheckNowAsync run so that another timer tick or manual call
    /// arriving meanwhile is skipped.
    /// </summary>
    private bool _isChecking;

    // User's subscription tier - should be set from auth token
    private SubscriptionTier _currentTier = SubscriptionTier.PRO;

    public event EventHandler<UpdatesFoundEventArgs>? UpdatesFound;
    public event EventHandler<AppUpdateFoundEventArgs>? AppUpdateFound;

    public bool IsRunning => _isRunning;

    public BackgroundUpdateService(
        IManifestService manifestService,
        IVersionTrackingService versionTrackingService,
        INinjaTraderPathService pathService,
        IConfigXmlService configXmlService,
        IAppUpdateService appUpdateService,
        ILoggingService logger)
    {
        _manifestService = manifestService;
        _versionTrackingService = versionTrackingService;
        _pathService = pathService;
        _configXmlService = configXmlService;
        _appUpdateService = appUpdateService;
        _logger = logger;
    }

    /// <summary>
    /// Set the user's subscription tier (call this after authentication)
    /// </summary>
    public void SetTier(SubscriptionTier tier)
    {
        // Applies from the next check onward; until then checks use PRO.
        _currentTier = tier;
    }

    /// <summary>
    /// Repeated calls while running are ignored. The first check happens one full interval after
    /// Start, not straight away: with 30, the first check runs 30 minutes later and then every 30
    /// minutes.
    /// </summary>
    public void Start(int intervalMinutes)
    {
        if (_isRunning)
        {
            _logger.Debug("Background update service already running");
            return;
        }

        var interval = TimeSpan.FromMinutes(intervalMinutes);
        _logger.Info($"Starting background update service (interval: {intervalMinutes} minutes)");

        // The timer does not wait for the async callback to finish, so a slow check can still be
        // running at the next tick; _isChecking handles that case.
        _timer = new System.Threading.Timer(
            async _ => await CheckNowAsync(),
            null,
            interval,
            interval);

        _isRunning = true;
    }

    public void Stop()
    {
        if (!_isRunning)
            return;

        _logger.Info("Stopping background update service");
        // Disposing the timer stops future ticks but does not cancel a check that is already
        // running.
        _timer?.Dispose();
        _timer = null;
        _isRunning = false;
    }

    public async Task CheckNowAsync()
    {
        if (_isChecking)
        {
            _logger.Debug("Background check already in progress, skipping");
            return;
        }

        _isChecking = true;
        _logger.Debug("Starting background update check");

        try
        {
            // Fetch manifest
            var manifest = await _manifestService.FetchManifestAsync();
            if (manifest == null)
            {
                _logger.Warning("Background check: Failed to fetch manifest");
                return;
            }

            // Get NinjaTrader path and references
            var ninjaTraderPath = _pathService.GetNinjaTraderPath();
            // Stays null when no install folder or no Config.xml is found, and is passed on as
            // null.
            IReadOnlyList<string>? dllReferences = null;

            if (!string.IsNullOrEmpty(ninjaTraderPath))
            {
                var configPath = _pathService.GetConfigXmlPath(ninjaTraderPath);
                if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath))
                {
                    dllReferences = _configXmlService.GetAllReferences(configPath);
                }
            }

            // Check for automatic updates
            var result = _versionTrackingService.CheckForAutomaticUpdates(manifest, _currentTier, dllReferences, ninjaTraderPath ?? string.Empty);

            if (result.ComponentUpdates.Count > 0)
            {
                _logger.Info($"Background check found {result.ComponentUpdates.Count} updates");

                var eventArgs = new UpdatesFoundEventArgs
                {
                    UpdateCount = result.ComponentUpdates.Count,
                    ComponentNames = result.ComponentUpdates.Select(u => u.ComponentName).ToList()
                };

                UpdatesFound?.Invoke(this, eventArgs);
            }
            else
            {
                _logger.Debug("Background check: No updates found");
            }

            // Check for app updates
            try
            {
                // This has its own try so that an app-check failure is logged as a warning without
                // reaching the outer handler; UpdatesFound has already been raised by this point.
                var appUpdate = await _appUpdateService.CheckForUpdateAsync();
                if (appUpdate != null)
                {
                    _logger.Info($"Background check found app update: {appUpdate.Version}");

                    AppUpdateFound?.Invoke(this, new AppUpdateFoundEventArgs
                    {
                        Version = appUpdate.Version,
                        Changelog = appUpdate.Changelog,
                        VersionInfo = appUpdate
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Background app update check failed: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Background update check failed: {ex.Message}");
        }
        finally
        {
            // Reset in finally so that the early return on a missing manifest, or any exception,
            // does not block later checks.
            _isChecking = false;
        }
    }

    public void Dispose()
    {
        // Disposal only stops the timer; handlers attached to the events stay attached.
        Stop();
    }
}
