/*
 * Builds an isolated fixture for each test: a fresh temporary tree, with HOME and XDG_CONFIG_HOME
 * pointed inside it, a NinjaTrader folder seeded with Config.xml from the stubs folder, and the
 * full service graph. Every HTTP call from that graph goes through one client backed by
 * StubServerHandler. Dispose restores the two variables and deletes the tree. Environment
 * variables are process-wide, so the assembly attribute below turns off parallel test runs.
 */
using TelsaRel.Services;
using TelsaRel.ViewModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaRel.Tests;

/// <summary>
/// A temporary home (ApplicationData, UserProfile), a copy of stubs/ninjatrader-folder, and the
/// program's services built the way App builds them, against the update server stand-in.
/// </summary>
public sealed class TestEnvironment : IDisposable
{
    /// <summary>
    /// Resolved once per test process. If no stubs folder exists, the exception surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    public static readonly string StubsFolder = FindStubsFolder();

    /// <summary>
    /// Captured by field initializers, which run before the constructor overwrites the variable, so
    /// Dispose can put it back. A null value means the variable was unset, and restoring null
    /// removes it again.
    /// </summary>
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// Each instance gets its own uniquely named directory with the "telsarel-" prefix.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("telsarel-").FullName;
    public string NinjaTraderPath { get; }
    public string ConfigPath => Path.Combine(NinjaTraderPath, "Config.xml");
    public StubServerHandler Server { get; } = new();

    public LoggingService Logger { get; }
    public SettingsService Settings { get; }
    public NinjaTraderPathService PathService { get; } = new();
    public ManifestService Manifest { get; }
    public DownloadService Download { get; }
    public ConfigXmlService ConfigXml { get; } = new();
    public VersionTrackingService VersionTracking { get; }
    public CleanupService Cleanup { get; }
    public InstallationService Installation { get; }
    public AppUpdateService AppUpdate { get; }
    public BackgroundUpdateService Background { get; }
    public MainViewModel ViewModel { get; }

    public TestEnvironment()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        NinjaTraderPath = Directory.CreateDirectory(Path.Combine(Root, "NinjaTrader 8")).FullName;
        // The copy does not overwrite, which is fine because the destination folder was just
        // created and is empty.
        File.Copy(Path.Combine(StubsFolder, "ninjatrader-folder", "Config.xml"), ConfigPath);

        // A single client is shared by ManifestService, DownloadService and AppUpdateService.
        var httpClient = new HttpClient(Server);
        Logger = new LoggingService();
        Settings = new SettingsService(Logger);
        Manifest = new ManifestService(httpClient, Logger, StubServerHandler.BaseUrl);
        Download = new DownloadService(httpClient, Manifest, Logger);
        VersionTracking = new VersionTrackingService();
        Cleanup = new CleanupService(VersionTracking, ConfigXml, PathService, Logger);
        // Services are constructed in dependency order: each one is built only after everything
        // passed to its constructor.
        Installation = new InstallationService(Download, ConfigXml, VersionTracking, PathService, Cleanup, Logger);
        AppUpdate = new AppUpdateService(httpClient, Logger, StubServerHandler.BaseUrl);
        Background = new BackgroundUpdateService(Manifest, VersionTracking, PathService, ConfigXml, AppUpdate, Logger);
        ViewModel = new MainViewModel(PathService, Manifest, ConfigXml, VersionTracking, Installation, AppUpdate, Logger);
    }

    /// <summary>
    /// Where the program puts a manifest path inside a folder (backslashes, as on Windows)
    /// </summary>
    public static string InFolder(string folder, string manifestPath) => Path.Combine(folder, manifestPath.Replace("/", "\\"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        // The variables are restored before the recursive delete, so they are already back even if
        // the delete throws.
        Directory.Delete(Root, recursive: true);
    }

    private static string FindStubsFolder()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks upward from the build output folder until a parent contains "stubs". Reaching the
        // filesystem root without finding it throws.
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
        {
            folder = folder.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the test output");
        }
        return Path.Combine(folder.FullName, "stubs");
    }
}
