/*
 * Contract for putting components in place: InstallAutomaticAsync writes into a NinjaTrader folder
 * and DownloadManualZipsAsync fills a staging folder, both reporting percent and status text.
 */
using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Installs components into NinjaTrader and downloads manual bundles
/// </summary>
public interface IInstallationService
{
    Task<InstallationResult> InstallAutomaticAsync(
        Manifest manifest,
        string ninjaTraderPath,
        SubscriptionTier userTier,
        bool forceReinstall = false,
        IProgress<(int percent, string status)>? progress = null,
        CancellationToken cancellationToken = default);

    Task<InstallationResult> DownloadManualZipsAsync(
        Manifest manifest,
        string stagingFolder,
        SubscriptionTier userTier,
        IProgress<(int percent, string status)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// MainViewModel refuses an automatic install while this returns true.
    /// </summary>
    bool IsNinjaTraderRunning();
    string GetDefaultStagingFolder();
}
