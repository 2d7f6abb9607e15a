/*
 * Carries an installation's outcome: a flag and message, file counts, and lists of installed files
 * and errors that start empty, not null.
 */
namespace TelsaRel.Models;

/// <summary>
/// Result of an installation operation
/// </summary>
public class InstallationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int TotalFiles { get; set; }
    public int SuccessfulFiles { get; set; }
    public List<string> InstalledFiles { get; set; } = [];
    public List<string> Errors { get; set; } = [];
}
