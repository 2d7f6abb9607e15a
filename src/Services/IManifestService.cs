using TelsaRel.Models;

namespace TelsaRel.Services;

/// <summary>
/// Fetches the component manifest from the update server
/// </summary>
public interface IManifestService
{
    Task<Manifest?> FetchManifestAsync(CancellationToken cancellationToken = default);
    string GetServerBaseUrl();
}
