/*
 * Stores user settings as indented JSON in settings.json under the roaming AppData RallaNia
 * folder. It also keeps a per-user Run registry value that starts the app at logon. The
 * constructor fixes the path and creates the folder, and the load and save methods then use that
 * file. The registry, not the file, decides RunAtStartup: LoadSettings overwrites the stored flag
 * with IsRunAtStartupEnabled. Each of the four methods catches and logs its exceptions instead of
 * throwing.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Service for managing user settings including Windows startup registration
/// </summary>
public class SettingsService : ISettingsService
{
    private const string AppName = "TelsaRel";
    /// <summary>
    /// Under HKCU, Windows runs the command in each value of this key when the user logs on.
    /// </summary>
    private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string SettingsFileName = "settings.json";

    private readonly string _settingsPath;
    private readonly ILoggingService _logger;

    public SettingsService(ILoggingService logger)
    {
        _logger = logger;
        // Uses the same %AppData%\RallaNia folder that VersionTrackingService uses for
        // installed.json.
        var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RallaNia");
        _settingsPath = Path.Combine(appDataPath, SettingsFileName);

        // SaveSettings relies on this folder existing, because File.WriteAllText does not create
        // directories.
        if (!Directory.Exists(appDataPath))
        {
            Directory.CreateDirectory(appDataPath);
        }
    }

    /// <summary>
    /// Loads user settings from disk
    /// </summary>
    public UserSettings LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = File.ReadAllText(_settingsPath);
                // A JSON literal null deserializes to null, and that case, like a missing file,
                // falls through to the defaults.
                var settings = JsonSerializer.Deserialize<UserSettings>(json);

                if (settings is not null)
                {
                    _logger.Debug("User settings loaded successfully");

                    // Verify RunAtStartup matches registry state
                    settings.RunAtStartup = IsRunAtStartupEnabled();
                    return settings;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to load settings: {ex.Message}");
        }

        _logger.Debug("Using default settings");
        return new UserSettings();
    }

    /// <summary>
    /// Saves user settings to disk
    /// </summary>
    public void SaveSettings(UserSettings settings)
    {
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(settings, options);
            // RunAtStartup is written to the file too, but LoadSettings replaces it with the
            // registry state.
            File.WriteAllText(_settingsPath, json);
            _logger.Debug("User settings saved");
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to save settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Enables or disables running at Windows startup
    /// </summary>
    public void SetRunAtStartup(bool enabled)
    {
        try
        {
            // Writable access is needed to set or delete the value. If the key is null, the error
            // is logged and nothing changes.
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: true);
            if (key is null)
            {
                _logger.Error("Could not open startup registry key");
                return;
            }

            if (enabled)
            {
                // ProcessPath can be null, so the main module's file name is the fallback. If both
                // are empty, no value is written.
                var exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath))
                {
                    exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                }

                if (!string.IsNullOrEmpty(exePath))
                {
                    // Add --minimized arg so it starts in tray
                    key.SetValue(AppName, $"\"{exePath}\" --minimized");
                    _logger.Info($"Enabled run at startup: {exePath}");
                }
            }
            else
            {
                // With throwOnMissingValue false, disabling when startup is already off does
                // nothing instead of throwing.
                key.DeleteValue(AppName, throwOnMissingValue: false);
                _logger.Info("Disabled run at startup");
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to set run at startup: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks if the application is registered to run at Windows startup
    /// </summary>
    public bool IsRunAtStartupEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: false);
            // Only presence counts: any value under AppName reads as enabled whatever its command
            // text, and a missing key gives false.
            return key?.GetValue(AppName) is not null;
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to check startup status: {ex.Message}");
            return false;
        }
    }
}
