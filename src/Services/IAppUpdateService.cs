using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Checks for, downloads and launches a newer version of the updater itself
/// </summary>
public interface IAppUpdateService
{
    Task<AppVersionInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task<bool> DownloadUpdateAsync(
        AppVersionInfo versionInfo,
        string destinationPath,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);

    void LaunchInstallerAndExit(string installerPath);
}
