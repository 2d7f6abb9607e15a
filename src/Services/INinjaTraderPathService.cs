namespace TelsaRel.Services;

/// <summary>
/// Locates and validates the NinjaTrader 8 user folder
/// </summary>
public interface INinjaTraderPathService
{
    string? GetNinjaTraderPath();
    bool ValidatePath(string? path);
    bool IsOneDrivePath(string path);
    string GetConfigXmlPath(string ntPath);
}
