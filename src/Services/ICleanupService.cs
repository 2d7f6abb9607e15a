using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Removes orphaned components and legacy files
/// </summary>
public interface ICleanupService
{
    CleanupResult CleanupOrphanedComponents(Manifest manifest, string ninjaTraderPath, SubscriptionTier userTier);
    CleanupResult CleanupLegacyFiles(Manifest manifest, string ninjaTraderPath);
}
