/*
 * Contract for the diagnostic log: four severity levels, with Error also taking an optional
 * exception.
 */
namespace TelsaRel.Services;

/// <summary>
/// File-based diagnostic log
/// </summary>
public interface ILoggingService
{
    void Info(string message);
    void Warning(string message);
    void Error(string message, Exception? exception = null);
    void Debug(string message);
    void OpenLogFolder();
}
