/*
 * End-to-end checks of each user-facing job, mostly driven through MainViewModel commands as the
 * window would. Each test gets a fresh TestEnvironment, because xUnit builds a new class instance
 * per test and calls Dispose afterward, so files written under its Root don't carry over between
 * tests. The environment's services reach the update server through StubServerHandler, so the
 * component names, versions and the updater version 1.1.0 asserted here come from the files it
 * serves.
 */
using System.Text.Json;
using TelsaRel.Models;
using TelsaRel.Services;

namespace TelsaRel.Tests;

/// <summary>
/// One test a job, through the view model where the window goes through it.
/// </summary>
public class JobTests : IDisposable
{
    private readonly TestEnvironment _env = new();

    public void Dispose() => _env.Dispose();

    /// <summary>
    /// Sorted so the assertions don't depend on the order in which the version-tracking service
    /// returns updates.
    /// </summary>
    private string[] ListedNames() => _env.ViewModel.Updates.Select(u => u.ComponentName).Order().ToArray();

    [Fact]
    public async Task CheckForUpdates_ListsTheComponentsOfTheTierAndMode_AndTheNewerUpdater()
    {
        var viewModel = _env.ViewModel;
        // Setting the folder first lets the Automatic check read the environment's Config.xml.
        viewModel.SetNinjaTraderPath(_env.NinjaTraderPath);

        await viewModel.CheckForUpdatesCommand.ExecuteAsync(null);
        // Tier and mode start at PRO and Automatic, so these are the PRO components for automatic
        // installs.
        Assert.Equal(["RallaNia Core", "RallaNia Workspace"], ListedNames());
        Assert.True(viewModel.AppUpdateAvailable);
        Assert.Equal("1.1.0", viewModel.AppUpdateVersion);

        // ATS keeps both PRO components and adds its own, matching the rule that a higher tier
        // includes every lower one.
        viewModel.SelectedTier = SubscriptionTier.ATS;
        await viewModel.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal(["RallaNia ATS Strategies", "RallaNia Core", "RallaNia Workspace"], ListedNames());

        viewModel.SelectedTier = SubscriptionTier.PRO;
        viewModel.SelectedMode = InstallMode.Manual;
        await viewModel.CheckForUpdatesCommand.ExecuteAsync(null);
        // The manual list differs: the workspace appears in both modes, the core component drops
        // out and the chart templates appear.
        Assert.Equal(["RallaNia Chart Templates", "RallaNia Workspace"], ListedNames());
    }

    [Fact]
    public async Task InstallAutomatic_PlacesFilesAddsReferenceAndRecordsComponents()
    {
        var viewModel = _env.ViewModel;
        viewModel.SetNinjaTraderPath(_env.NinjaTraderPath);

        // A null parameter is fine because InstallAsync takes only the cancellation token, which
        // the generated command supplies.
        await viewModel.InstallCommand.ExecuteAsync(null);

        Assert.True(File.Exists(TestEnvironment.InFolder(_env.NinjaTraderPath, "bin/Custom/RallaNiaCore.dll")));
        Assert.True(File.Exists(TestEnvironment.InFolder(_env.NinjaTraderPath, "workspaces/RallaNia.xml")));
        // The ATS strategy source belongs to the higher tier and must not land during a PRO
        // install.
        Assert.False(File.Exists(TestEnvironment.InFolder(_env.NinjaTraderPath, "bin/Custom/Strategies/RallaNia/RallaNiaAts.cs")));
        // Exactly one Config.xml backup is made for the install.
        Assert.Single(Directory.GetFiles(_env.NinjaTraderPath, "Config.xml.backup_*"));
        // The existing reference stays first and the new DLL is appended, so adding references
        // does not reorder them.
        Assert.Equal(["SharpDX.dll", "RallaNiaCore.dll"], _env.ConfigXml.GetAllReferences(_env.ConfigPath));

        var installed = JsonSerializer.Deserialize<InstalledComponents>(File.ReadAllText(_env.VersionTracking.GetStoragePath()))!;
        Assert.Equal(["rallania-core", "rallania-workspace"], installed.Installed.Keys.Order());
        Assert.Equal("2.1.0", installed.Installed["rallania-core"].Version);
        // Empty because InstallAsync re-runs the check after installing.
        Assert.Empty(viewModel.Updates);
    }

    [Fact]
    public async Task DownloadManual_PutsZipsAndTemplatesInTheStagingFolder()
    {
        var viewModel = _env.ViewModel;
        // No folder is set, which Manual mode allows since it skips the NinjaTrader checks.
        viewModel.SelectedMode = InstallMode.Manual;

        await viewModel.InstallCommand.ExecuteAsync(null);

        var staging = _env.Installation.GetDefaultStagingFolder();
        // The staging folder lies under the test root, so downloads stay inside the environment.
        Assert.StartsWith(_env.Root, staging);
        Assert.True(File.Exists(Path.Combine(staging, "RallaNia-Templates.zip")));
        Assert.True(File.Exists(TestEnvironment.InFolder(staging, "workspaces/RallaNia.xml")));
        // A manual download must not touch the NinjaTrader folder.
        Assert.False(File.Exists(TestEnvironment.InFolder(_env.NinjaTraderPath, "workspaces/RallaNia.xml")));
        // A separately constructed service sees the records, so they were written to storage and
        // not only held in memory.
        var installed = new VersionTrackingService().LoadInstalledComponents();
        Assert.Equal(["rallania-templates", "rallania-workspace"], installed.Installed.Keys.Order());
        Assert.Empty(viewModel.Updates);
    }

    [Fact]
    public async Task UpdateTheUpdater_DownloadsTheInstallerWithItsHashVerified()
    {
        var versionInfo = await _env.AppUpdate.CheckForUpdateAsync();
        Assert.NotNull(versionInfo);
        Assert.Equal("1.1.0", versionInfo.Version);

        var installerPath = Path.Combine(_env.Root, "RallaNiaUpdaterSetup.cmd");
        Assert.True(await _env.AppUpdate.DownloadUpdateAsync(versionInfo, installerPath));
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestEnvironment.StubsFolder, "update-server", "installer", "RallaNiaUpdaterSetup.cmd")), File.ReadAllBytes(installerPath));

        // After the expected hash is changed, the same download must return false and leave no
        // file at the destination, as the next two assertions check.
        versionInfo.Sha256 = new string('0', 64);
        Assert.False(await _env.AppUpdate.DownloadUpdateAsync(versionInfo, installerPath));
        Assert.False(File.Exists(installerPath));
    }

    [Fact]
    public async Task BackgroundCheck_RaisesUpdatesFoundAndAppUpdateFound()
    {
        UpdatesFoundEventArgs? updates = null;
        AppUpdateFoundEventArgs? appUpdate = null;
        _env.Background.UpdatesFound += (_, e) => updates = e;
        _env.Background.AppUpdateFound += (_, e) => appUpdate = e;

        // Both handlers have run by the time CheckNowAsync completes, so the assertions can follow
        // the await directly.
        await _env.Background.CheckNowAsync();

        Assert.NotNull(updates);
        // SetTier is not called here; the two names match the PRO automatic list of the first
        // test.
        Assert.Equal(2, updates.UpdateCount);
        Assert.Equal(["RallaNia Core", "RallaNia Workspace"], updates.ComponentNames.Order());
        Assert.Equal("1.1.0", appUpdate?.Version);
    }

    [Fact]
    public void Settings_AreSavedAndLoadedBack_AndACorruptFileGivesDefaults()
    {
        var settings = new UserSettings
        {
            SelectedTier = SubscriptionTier.ATS,
            SelectedMode = InstallMode.Manual,
            StartMinimized = true,
            MinimizeToTray = false,
            AutoCheckUpdates = false,
            UpdateCheckIntervalMinutes = 240,
            ShowUpdateNotifications = false,
            ServerBaseUrl = StubServerHandler.BaseUrl
        };
        _env.Settings.SaveSettings(settings);

        var loaded = new SettingsService(_env.Logger).LoadSettings();
        // Comparing serialized JSON checks every property by value, and reading through a fresh
        // SettingsService shows the values came back from the file.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));

        var settingsPath = Path.Combine(_env.Root, "config", "RallaNia", "settings.json");
        // Unparseable content must yield a default UserSettings rather than an exception.
        File.WriteAllText(settingsPath, "{ not json");
        Assert.Equal(JsonSerializer.Serialize(new UserSettings()), JsonSerializer.Serialize(_env.Settings.LoadSettings()));
    }

    [Fact]
    public void SetNinjaTraderPath_KeepsAValidFolder_RefusesOthers_AndWarnsOfOneDrive()
    {
        var viewModel = _env.ViewModel;
        viewModel.SetNinjaTraderPath(_env.NinjaTraderPath);
        Assert.Equal(_env.NinjaTraderPath, viewModel.NinjaTraderPath);

        var empty = Directory.CreateDirectory(Path.Combine(_env.Root, "empty")).FullName;
        viewModel.SetNinjaTraderPath(empty);
        // An empty folder is refused and the earlier valid path is kept.
        Assert.Equal(_env.NinjaTraderPath, viewModel.NinjaTraderPath);
        Assert.Contains("Not a NinjaTrader 8 folder", viewModel.StatusMessage);

        // Only a templates subfolder is created, which is enough to pass ValidatePath; Parent
        // gives the NinjaTrader 8 folder itself.
        var oneDrive = Directory.CreateDirectory(Path.Combine(_env.Root, "OneDrive", "NinjaTrader 8", "templates")).Parent!.FullName;
        viewModel.SetNinjaTraderPath(oneDrive);
        Assert.Equal(oneDrive, viewModel.NinjaTraderPath);
        Assert.Contains("OneDrive", viewModel.StatusMessage);
    }

    [Fact]
    public void Log_InfoAndErrorLinesReachTheLogFile()
    {
        _env.Logger.Info("install started");
        _env.Logger.Error("install failed", new InvalidOperationException("disk full"));

        var logFile = _env.Logger.GetLogFilePath();
        Assert.StartsWith(Path.Combine(_env.Root, "config", "RallaNia", "logs"), logFile);
        var log = File.ReadAllText(logFile);
        // The INFO tag is padded to the width of ERROR, so the level tags line up.
        Assert.Contains("[INFO ] install started", log);
        Assert.Contains("[ERROR] install failed", log);
        // The exception's type name and message are written along with the error line.
        Assert.Contains("InvalidOperationException: disk full", log);
    }
}
