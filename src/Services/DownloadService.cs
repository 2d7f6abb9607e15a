/*
 * Downloads files named by server-relative paths into local destinations. DownloadFileAsync builds
 * each URL from the manifest service's base URL and streams the body into a ".partial" file. It
 * moves that file over the destination only once the whole body has arrived, and retries network,
 * I/O and timeout failures up to three attempts. DownloadFilesAsync calls it in sequence for a map
 * of server paths to destinations, collecting the destinations that arrived and reporting an
 * overall percentage. Cancellation by the caller's token is rethrown rather than reported as a
 * failure.
 */
using System.IO;
using System.Net.Http;

namespace TelsaRel.Services;

/// <summary>
/// Service for downloading files from the server
/// </summary>
public class DownloadService : IDownloadService
{
    private readonly HttpClient _httpClient;
    private readonly IManifestService _manifestService;
    private readonly ILoggingService _logger;
    private const int BufferSize = 81920; // 80 KB buffer for streaming
    /// <summary>
    /// Counts total attempts, not extra retries: three attempts, with waits of 1 s and 2 s between
    /// them.
    /// </summary>
    private const int MaxRetries = 3;

    public DownloadService(HttpClient httpClient, IManifestService manifestService, ILoggingService loggingService)
    {
        _httpClient = httpClient;
        _manifestService = manifestService;
        _logger = loggingService;

        // Configure timeout for large files
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Download a single file from the server with progress reporting
    /// </summary>
    public async Task<bool> DownloadFileAsync(
        string relativePath,
        string destinationPath,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Normalize path separators to forward slashes (S3 uses forward slashes)
        var normalizedPath = relativePath.Replace("\\", "/");
        var fileName = Path.GetFileName(normalizedPath);

        _logger.Debug($"Starting download: {fileName} -> {destinationPath}");
        // Written beside the destination and moved over it when complete, so a cut download leaves the old file
        var partialPath = destinationPath + ".partial";

        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            FileStream? fileStream = null;
            Stream? downloadStream = null;
            HttpResponseMessage? response = null;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var baseUrl = _manifestService.GetServerBaseUrl();
                // The base URL always ends in '/', so a path such as "bin/Custom/a.dll" is
                // appended directly.
                var fileUrl = baseUrl + normalizedPath;
                _logger.Debug($"Attempt {attempt}/{MaxRetries}: Downloading from {fileUrl}");

                // Download the file - follow redirects (for manual folder downloads)
                response = await _httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                // Follow redirects manually (some endpoints redirect .exe/.zip to CDN)
                if (response.StatusCode == System.Net.HttpStatusCode.Redirect ||
                    response.StatusCode == System.Net.HttpStatusCode.MovedPermanently ||
                    response.StatusCode == System.Net.HttpStatusCode.TemporaryRedirect ||
                    response.StatusCode == System.Net.HttpStatusCode.PermanentRedirect)
                {
                    // HTTP 3xx redirect status codes
                    var redirectLocation = response.Headers.Location;
                    if (redirectLocation != null)
                    {
                        // Handle both relative and absolute URLs
                        var redirectUrl = redirectLocation.IsAbsoluteUri
                            ? redirectLocation.ToString()
                            : baseUrl.TrimEnd('/') + '/' + redirectLocation.ToString().TrimStart('/');

                        _logger.Debug($"Following redirect to: {redirectUrl}");
                        response.Dispose();
                        // Only one redirect hop is followed here; the second response goes
                        // straight to the status check below.
                        response = await _httpClient.GetAsync(redirectUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    }
                }

                // Throws HttpRequestException on a non-success status, which the first catch
                // treats as retryable.
                response.EnsureSuccessStatusCode();

                // This is -1 when the server sends no Content-Length, and then no progress is
                // reported for this file.
                var totalBytes = response.Content.Headers.ContentLength ?? -1;
                _logger.Debug($"File size: {totalBytes} bytes");

                // Ensure destination directory exists
                var destinationDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                downloadStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // FileMode.Create truncates a partial left by an earlier attempt, and
                // FileShare.None keeps others from opening it mid-write.
                fileStream = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true);

                var buffer = new byte[BufferSize];
                long totalBytesRead = 0;
                int bytesRead;

                while ((bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalBytesRead += bytesRead;

                    if (totalBytes > 0)
                    {
                        // Multiplying before dividing keeps integer precision: 40,960 of 163,840
                        // bytes gives 4,096,000 / 163,840 = 25.
                        var progressPercent = (int)((totalBytesRead * 100) / totalBytes);
                        progress?.Report(progressPercent);
                    }
                }

                // The handle must be closed before the move because it was opened with
                // FileShare.None. Nulling it stops the finally block from disposing it a second
                // time.
                await fileStream.DisposeAsync();
                fileStream = null;
                File.Move(partialPath, destinationPath, overwrite: true);

                _logger.Debug($"Download complete: {destinationPath} ({totalBytesRead} bytes)");
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Retryable failures are HTTP and I/O errors, plus cancellations the caller's
                // token did not request, such as the HttpClient timeout. Before the last attempt,
                // control falls through to the backoff delay.
                _logger.Warning($"Download attempt {attempt}/{MaxRetries} failed for {fileName}: {ex.Message}");

                if (attempt == MaxRetries)
                {
                    _logger.Error($"Download failed after {MaxRetries} attempts: {relativePath}", ex);
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // Reached only when the caller's token was cancelled; rethrowing lets callers stop
                // a whole batch.
                _logger.Warning($"Download cancelled: {fileName}");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Download error for {fileName}", ex);
                return false;
            }
            finally
            {
                // Explicitly dispose FileStream first to release file lock
                if (fileStream != null)
                {
                    await fileStream.DisposeAsync();
                    fileStream = null;
                }

                // Then dispose download stream
                if (downloadStream != null)
                {
                    await downloadStream.DisposeAsync();
                    downloadStream = null;
                }

                response?.Dispose();
                // After a successful move the partial no longer exists, so this removes only
                // leftovers from failed or cancelled attempts.
                if (File.Exists(partialPath))
                {
                    File.Delete(partialPath);
                }
            }

            // Wait before retrying (exponential backoff)
            if (attempt < MaxRetries)
            {
                // Waits 2^(attempt-1) seconds: 1 s after the first failure and 2 s after the
                // second. A cancelled token makes the delay throw out of the method.
                var delaySeconds = (int)Math.Pow(2, attempt - 1);
                _logger.Debug($"Waiting {delaySeconds}s before retry...");
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
            }
        }

        return false;
    }

    /// <summary>
    /// Download multiple files
    /// </summary>
    public async Task<List<string>> DownloadFilesAsync(
        Dictionary<string, string> files,
        IProgress<(int percentComplete, string currentFile)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Keys are server-relative paths and values are local destinations; the returned list
        // holds the destinations of files that arrived.
        var successfulDownloads = new List<string>();
        var totalFiles = files.Count;
        var completedFiles = 0;

        _logger.Info($"Starting download of {totalFiles} files...");

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fileName = Path.GetFileName(file.Value) ?? "file";
            // Reports before each file so its name shows; with 4 files, the third starts at
            // 2*100/4 = 50. An empty map never enters the loop, so zero is never divided by.
            progress?.Report(((completedFiles * 100) / totalFiles, fileName));

            _logger.Debug($"Downloading file {completedFiles + 1}/{totalFiles}: {fileName}");

            // Per-file byte progress is not forwarded. A failed file is logged and the batch
            // continues.
            var success = await DownloadFileAsync(file.Key, file.Value, null, cancellationToken);
            if (success)
            {
                successfulDownloads.Add(file.Value);
            }
            else
            {
                _logger.Warning($"Failed to download: {fileName}");
            }

            completedFiles++;
            // Failed files count too, so the last report is 100.
            progress?.Report(((completedFiles * 100) / totalFiles, fileName));
        }

        _logger.Info($"Download complete: {successfulDownloads.Count}/{totalFiles} files successful");
        return successfulDownloads;
    }
}
