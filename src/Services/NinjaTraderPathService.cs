using System.IO;

namespace TelsaRel.Services;

/// <summary>
/// Service for locating and validating NinjaTrader 8 installation paths
/// </summary>
public class NinjaTraderPathService : INinjaTraderPathService
{
    private const string NinjaTraderRegistryPath = @"SOFTWARE\NinjaTrader, LLC\NinjaTrader 8";
    private const string PersonalRootValue = "PERSONAL_ROOT";
    private const string ShellFoldersPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

    /// <summary>
    /// Attempts to auto-detect the NinjaTrader 8 installation path
    /// </summary>
    public string? GetNinjaTraderPath()
    {
        // Try registry first (most reliable)
        var registryPath = GetPathFromNinjaTraderRegistry();
        // A stale PERSONAL_ROOT whose folder no longer exists is ignored, and the Documents lookup
        // is tried instead.
        if (!string.IsNullOrEmpty(registryPath) && Directory.Exists(registryPath))
        {
            return registryPath;
        }

        // Fallback to Documents folder (handles OneDrive redirect)
        var documentsPath = GetDocumentsPath();
        if (!string.IsNullOrEmpty(documentsPath))
        {
            // The folder name is fixed. Only the Documents location varies, and it is read from
            // the shell-folders key so that a redirected Documents folder is still found.
            var ntPath = Path.Combine(documentsPath, "NinjaTrader 8");
            if (Directory.Exists(ntPath))
            {
                return ntPath;
            }
        }

        // Null means neither source gave an existing folder. Callers must handle that and not
        // build paths from it.
        return null;
    }

    /// <summary>
    /// Validates that a path appears to be a valid NinjaTrader 8 installation
    /// </summary>
    public bool ValidatePath(string? path)
    {
        // A null, empty or missing directory is never valid.
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            return false;
        }

        // Check for expected NinjaTrader subdirectories
        var binPath = Path.Combine(path, "bin");
        var templatesPath = Path.Combine(path, "templates");
        // Config.xml is a file, so it is checked with File.Exists rather than Directory.Exists.
        var configPath = Path.Combine(path, "Config.xml");

        // Any one of bin, templates or Config.xml is enough
        return Directory.Exists(binPath) || Directory.Exists(templatesPath) || File.Exists(configPath);
    }

    /// <summary>
    /// Checks if the given path is inside a OneDrive folder
    /// </summary>
    public bool IsOneDrivePath(string path)
    {
        // This is a case-insensitive substring test, so any path segment containing "OneDrive"
        // counts, not only the OneDrive root.
        return path.Contains("OneDrive", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the full path to Config.xml within the NinjaTrader folder
    /// </summary>
    public string GetConfigXmlPath(string ntPath)
    {
        return Path.Combine(ntPath, "Config.xml");
    }

    /// <summary>
    /// Returns the first subkey, in registry enumeration order, whose PERSONAL_ROOT names an
    /// existing directory. Any registry error is swallowed and yields null.
    /// </summary>
    private string? GetPathFromNinjaTraderRegistry()
    {
        try
        {
            using var ntKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(NinjaTraderRegistryPath);
            if (ntKey is null)
            {
                return null;
            }

            // Look through subkeys (versioned installations)
            foreach (var subKeyName in ntKey.GetSubKeyNames())
            {
                using var subKey = ntKey.OpenSubKey(subKeyName);
                if (subKey?.GetValue(PersonalRootValue) is string personalRoot &&
                    !string.IsNullOrEmpty(personalRoot) &&
                    Directory.Exists(personalRoot))
                {
                    // Trailing backslashes are trimmed so this path has the same form as the
                    // Path.Combine result of the Documents fallback.
                    return personalRoot.TrimEnd('\\');
                }
            }
        }
        catch
        {
            // Registry access errors, fall through to other methods
        }

        return null;
    }

    private string GetDocumentsPath()
    {
        // Try to get actual Documents folder (handles OneDrive redirect)
        try
        {
            using var shellFolders = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ShellFoldersPath);
            // The value may hold environment variables, so it is expanded before use. A missing or
            // empty value falls back to the .NET special folder.
            if (shellFolders?.GetValue("Personal") is string personal && !string.IsNullOrEmpty(personal))
            {
                // Expand environment variables
                return Environment.ExpandEnvironmentVariables(personal);
            }
        }
        catch
        {
            // Registry access errors, fall through to standard method
        }

        // Fallback to standard .NET method
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
