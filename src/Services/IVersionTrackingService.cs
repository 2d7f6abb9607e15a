/*
 * Contract for installed-component records: UpdateComponentVersion records one component's
 * version, tier and files, and the two Check methods compare those records with a manifest.
 */
using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Tracks installed components in installed.json and compares them with the manifest
/// </summary>
public interface IVersionTrackingService
{
    InstalledComponents LoadInstalledComponents();
    void SaveInstalledComponents(InstalledComponents installed);
    void UpdateComponentVersion(string componentId, string version, SubscriptionTier tier, List<string> files);
    /// <summary>
    /// Passing the Config.xml references and the NinjaTrader folder lets an installed component be
    /// reported as not ready when its file or reference is missing.
    /// </summary>
    UpdateInfo CheckForAutomaticUpdates(Manifest manifest, SubscriptionTier userTier, IReadOnlyList<string>? configReferences = null, string? ninjaTraderPath = null, bool forceReinstall = false);
    UpdateInfo CheckForManualUpdates(Manifest manifest, SubscriptionTier userTier, bool forceReinstall = false);
}
