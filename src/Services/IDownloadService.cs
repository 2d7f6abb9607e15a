namespace TelsaRel.Services;

/// <summary>
/// Downloads files from the update server
/// </summary>
public interface IDownloadService
{
    Task<List<string>> DownloadFilesAsync(
        Dictionary<string, string> files,
        IProgress<(int percentComplete, string currentFile)>? progress = null,
        CancellationToken cancellationToken = default);
}
