/*
 * Checks a version file on a release server against the running assembly's version, downloads the
 * installer it names, and starts that installer elevated before ending this process. The steps are
 * meant to run in order: a non-null result from CheckForUpdateAsync is passed to
 * DownloadUpdateAsync, and the saved path is then passed to LaunchInstallerAndExit. Every request
 * goes through the injected HttpClient. Failures inside the try blocks are logged and come back as
 * null or false rather than as exceptions.
 */
using System.Text.Json;
using TelsaRel.Models;

namespace TelsaRel.Services;

public class AppUpdateService : IAppUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly ILoggingService _logger;
    /// <summary>
    /// Kept without a trailing slash so that joining it with "/" in CheckForUpdateAsync gives
    /// exactly one separator; a null argument falls back to DefaultServerBaseUrl.
    /// </summary>
    private readonly string _serverBaseUrl;
    private const string AppVersionFileName = "app-version.json";
    private const string DefaultServerBaseUrl = "https://installer-assets.example/Releases/Windows/NT-Installer/";

    public AppUpdateService(HttpClient httpClient, ILoggingService loggingService, string? serverBaseUrl = null)
    {
        _httpClient = httpClient;
        _logger = loggingService;
        // Ensure base URL doesn't end with slash for consistent path building
        _serverBaseUrl = serverBaseUrl?.TrimEnd('/') ?? DefaultServerBaseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Reads the version of the assembly that contains this code. It falls back to 1.0.0 when none
    /// is set, so the comparison in CheckForUpdateAsync always has a left-hand value.
    /// </summary>
    public Version CurrentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

    public async Task<AppVersionInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Add cache-buster query parameter to prevent stale responses
            var cacheBuster = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The seconds timestamp makes the URL change every second, e.g.
            // ".../app-version.json?v=1700000000".
            var versionUrl = $"{_serverBaseUrl}/{AppVersionFileName}?v={cacheBuster}";

            _logger.Debug($"Checking for app updates at: {versionUrl}");

            using var response = await _httpClient.GetAsync(versionUrl, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.Debug($"App version check returned {response.StatusCode} - no update info available");
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Case-insensitive binding lets the JSON use "version" or "Version" for the same
            // property.
            var versionInfo = JsonSerializer.Deserialize<AppVersionInfo>(json, options);

            if (versionInfo == null || string.IsNullOrEmpty(versionInfo.Version))
            {
                _logger.Debug("App version info was empty or invalid");
                return null;
            }

            // Version.TryParse needs two to four numeric parts, so values like "1" or "v1.2" land
            // here.
            if (!Version.TryParse(versionInfo.Version, out var remoteVersion))
            {
                _logger.Warning($"Could not parse server app version: {versionInfo.Version}");
                return null;
            }

            if (remoteVersion > CurrentVersion)
            {
                _logger.Info($"App update available: {CurrentVersion} -> {remoteVersion}");
                return versionInfo;
            }

            _logger.Debug($"App is up to date (current: {CurrentVersion}, server: {remoteVersion})");
            return null;
        }
        catch (HttpRequestException ex)
        {
            _logger.Debug($"Network error checking for app updates: {ex.Message}");
            return null;
        }
        catch (JsonException ex)
        {
            _logger.Warning($"Error parsing app version JSON: {ex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error($"Unexpected error checking for app updates: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns true only after the whole body is written and, when Sha256 is set, the file's hash
    /// matches it. A missing DownloadUrl, a non-success status (EnsureSuccessStatusCode throws) or
    /// any other exception returns false.
    /// </summary>
    public async Task<bool> DownloadUpdateAsync(
        AppVersionInfo versionInfo,
        string destinationPath,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(versionInfo.DownloadUrl))
        {
            _logger.Error("No download URL provided for app update");
            return false;
        }

        try
        {
            _logger.Info($"Downloading app update from: {versionInfo.DownloadUrl}");

            // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks
            // below instead of being buffered in memory first.
            using var response = await _httpClient.GetAsync(
                versionInfo.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            response.EnsureSuccessStatusCode();

            // Prefers the server's Content-Length and otherwise uses FileSize from the version
            // info; when both are missing or zero, no progress is reported.
            var totalBytes = response.Content.Headers.ContentLength ?? versionInfo.FileSize;
            var destinationDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var fileStream = new FileStream(
                destinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                8192,
                true);

            var buffer = new byte[8192];
            long totalBytesRead = 0;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalBytesRead += bytesRead;

                if (totalBytes > 0)
                {
                    // Multiplying before dividing keeps integer precision. Example: 4096 of 10000
                    // bytes gives 409600 / 10000 = 40 percent.
                    var progressPercent = (int)(totalBytesRead * 100 / totalBytes);
                    progress?.Report(progressPercent);
                }
            }

            // Release the file so it can be read for hashing or deleted
            await fileStream.DisposeAsync();

            _logger.Info($"Download complete: {totalBytesRead} bytes written to {destinationPath}");

            // Verify hash if provided
            if (!string.IsNullOrEmpty(versionInfo.Sha256))
            {
                var fileHash = await ComputeFileHashAsync(destinationPath);
                // ComputeFileHashAsync returns lowercase hex, so the comparison ignores case and
                // accepts an uppercase expected hash; on a mismatch the file is deleted and false
                // is returned.
                if (!string.Equals(fileHash, versionInfo.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Error($"Hash mismatch! Expected: {versionInfo.Sha256}, Got: {fileHash}");
                    File.Delete(destinationPath);
                    return false;
                }
                _logger.Debug("File hash verified successfully");
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error downloading app update: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Only the failure paths return: a missing file, or Process.Start throwing (for example when
    /// the elevation prompt is declined). On success, Environment.Exit(0) ends the process, so the
    /// code after this call in the caller does not run.
    /// </summary>
    public void LaunchInstallerAndExit(string installerPath)
    {
        if (!File.Exists(installerPath))
        {
            _logger.Error($"Installer not found at: {installerPath}");
            return;
        }

        _logger.Info($"Launching installer: {installerPath}");

        try
        {
            // Start the installer process
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true,
                Verb = "runas"  // Request elevation for installer
            });

            // Exit the application to allow installer to replace files
            _logger.Info("Installer launched, exiting application");
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to launch installer: {ex.Message}");
        }
    }

    /// <summary>
    /// BitConverter gives "AB-CD-..."; removing the dashes and lowercasing yields a 64-character
    /// lowercase hex string.
    /// </summary>
    private static async Task<string> ComputeFileHashAsync(string filePath)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        await using var stream = File.OpenRead(filePath);
        var hash = await sha256.ComputeHashAsync(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
