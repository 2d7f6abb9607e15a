/*
 * Contract for repeated update checks: SetTier picks the tier to check, Start takes the interval
 * in minutes, and UpdatesFound and AppUpdateFound report the results.
 */
using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Periodic update checks in the background
/// </summary>
public interface IBackgroundUpdateService : IDisposable
{
    event EventHandler<UpdatesFoundEventArgs>? UpdatesFound;
    event EventHandler<AppUpdateFoundEventArgs>? AppUpdateFound;

    bool IsRunning { get; }

    void SetTier(SubscriptionTier tier);
    void Start(int intervalMinutes);
    void Stop();
    Task CheckNowAsync();
}
