/*
 * Contract for the tray icon: Initialize sets it up, three events carry menu requests back, and
 * SetUpdatesAvailable shows a pending update count.
 */
namespace TelsaRel.Services;

/// <summary>
/// System tray icon and its context menu
/// </summary>
public interface ITrayIconService : IDisposable
{
    event EventHandler? ShowRequested;
    event EventHandler? CheckForUpdatesRequested;
    event EventHandler? ExitRequested;

    void Initialize();
    void SetTooltip(string text);
    void ShowBalloonTip(string title, string message, bool isError = false);
    void SetUpdatesAvailable(bool available, int updateCount = 0);
    void Show();
    void Hide();
}
