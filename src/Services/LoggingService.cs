using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace TelsaRel.Services;

/// <summary>
/// Simple file-based logging service for diagnostics
/// </summary>
public class LoggingService : ILoggingService
{
    private readonly string _logFolder;
    private readonly string _logFilePath;
    private const int MaxLogFileSizeMB = 5;
    private const int MaxLogFiles = 5;
    private readonly object _lock = new();

    public LoggingService()
    {
        // Store logs in user's AppData folder: %APPDATA%\RallaNia\logs
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _logFolder = Path.Combine(appDataPath, "RallaNia", "logs");

        // Ensure log folder exists
        Directory.CreateDirectory(_logFolder);

        // Create log file with date
        var dateStr = DateTime.Now.ToString("yyyy-MM-dd");
        _logFilePath = Path.Combine(_logFolder, $"rallania-updater-{dateStr}.log");

        // Rotate old logs
        RotateLogsIfNeeded();

        // Log startup
        Info("=== RallaNia Updater Started ===");
        Info($"Version: {GetAppVersion()}");
        Info($"OS: {Environment.OSVersion}");
        Info($".NET Runtime: {Environment.Version}");
    }

    public void Info(string message)
    {
        WriteLog("INFO", message);
    }

    public void Warning(string message)
    {
        WriteLog("WARN", message);
    }

    public void Error(string message, Exception? exception = null)
    {
        var fullMessage = exception != null
            ? $"{message}\nException: {exception.GetType().Name}: {exception.Message}\nStack Trace:\n{exception.StackTrace}"
            : message;

        WriteLog("ERROR", fullMessage);
    }

    public void Debug(string message)
    {
#if DEBUG
        WriteLog("DEBUG", message);
#endif
    }

    public string GetLogFilePath() => _logFilePath;

    public void OpenLogFolder()
    {
        if (Directory.Exists(_logFolder))
        {
            Process.Start("explorer.exe", _logFolder)?.Dispose();
        }
    }

    private void WriteLog(string level, string message)
    {
        try
        {
            lock (_lock)
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var logLine = $"[{timestamp}] [{level,-5}] {message}{Environment.NewLine}";

                File.AppendAllText(_logFilePath, logLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Silently fail if logging fails - app should continue
        }
    }

    private void RotateLogsIfNeeded()
    {
        try
        {
            // Check current log file size
            if (File.Exists(_logFilePath))
            {
                var fileInfo = new FileInfo(_logFilePath);
                if (fileInfo.Length > MaxLogFileSizeMB * 1024 * 1024)
                {
                    // Archive with timestamp
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
                    var archivePath = Path.Combine(_logFolder, $"rallania-updater-{timestamp}.log");
                    File.Move(_logFilePath, archivePath);
                }
            }

            // Delete old log files beyond max count
            var logFiles = Directory.GetFiles(_logFolder, "rallania-updater-*.log")
                .OrderByDescending(f => File.GetCreationTime(f))
                .Skip(MaxLogFiles)
                .ToList();

            foreach (var file in logFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // Ignore errors deleting old logs
                }
            }
        }
        catch
        {
            // Silently fail if log rotation fails
        }
    }

    private static string GetAppVersion()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            return version?.ToString() ?? "Unknown";
        }
        catch
        {
            return "Unknown";
        }
    }
}
