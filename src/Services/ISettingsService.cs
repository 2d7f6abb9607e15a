using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Loads and saves user settings and the run-at-startup registration
/// </summary>
public interface ISettingsService
{
    UserSettings LoadSettings();
    void SaveSettings(UserSettings settings);
    void SetRunAtStartup(bool enabled);
}
