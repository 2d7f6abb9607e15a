namespace TelsaRel.Services;

/// <summary>
/// Manages the DLL references in NinjaTrader's Config.xml
/// </summary>
public interface IConfigXmlService
{
    bool AddDllReferences(string configPath, IEnumerable<string> dllFileNames);
    bool RemoveDllReferences(string configPath, IEnumerable<string> dllFileNames);
    string CreateBackup(string configPath);
    IReadOnlyList<string> GetAllReferences(string configPath);
}
