/*
 * Starts the application: it builds a container of singleton services, loads the user settings,
 * wires the tray icon and the background update checker to handlers in this class, and either
 * shows the main window or starts hidden with only the tray icon. The main window calls back
 * through SetApp to decide whether closing or minimizing should hide it to the tray, and to read
 * and change settings. The _settings object is the in-memory copy that SaveSettings and
 * UpdateSettings persist. ExitApplication sets _isExiting so the window's close is no longer
 * turned into a hide.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using TelsaRel.Services;
using TelsaRel.ViewModels;
using TelsaRel.Views;
using TelsaRel.Models;

namespace TelsaRel;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private readonly IServiceProvider _serviceProvider;
    private ITrayIconService? _trayIconService;
    private IBackgroundUpdateService? _backgroundUpdateService;
    private ISettingsService? _settingsService;
    private ILoggingService? _logger;
    private MainWindow? _mainWindow;
    private UserSettings? _settings;
    /// <summary>
    /// Set only by ExitApplication, before it closes the window, so HandleMainWindowClosing stops
    /// cancelling the close.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// True when the command line asks for it or when the saved StartMinimized setting is on.
    /// </summary>
    private bool _startMinimized;

    /// <summary>
    /// If building the provider fails, the readonly _serviceProvider cannot be assigned, so the
    /// error is shown and the process exits with code 1.
    /// </summary>
    public App()
    {
        try
        {
            var services = new ServiceCollection();
            ConfigureServices(services);
            _serviceProvider = services.BuildServiceProvider();

            // Parse command line args
            var args = Environment.GetCommandLineArgs();
            // The first element of the array is the executable path. The match is exact and
            // case-sensitive, so "--Minimized" is not recognised.
            _startMinimized = args.Contains("--minimized") || args.Contains("-m");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to initialize application:\n\n{ex}\n\nInner: {ex.InnerException?.Message}",
                "RallaNia Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Singletons are created once, on first resolve, and then shared. MainViewModel and MainWindow
    /// are transient, so each resolve builds a new instance.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        // HTTP Client
        services.AddSingleton<System.Net.Http.HttpClient>();

        // Core Services
        services.AddSingleton<ILoggingService, LoggingService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ITrayIconService, TrayIconService>();
        
        // Install/Update Services
        services.AddSingleton<INinjaTraderPathService, NinjaTraderPathService>();
        // This factory and AppUpdateService's below hand the shared HttpClient singleton, the logger
        // and the ServerBaseUrl setting (null keeps the service's own default) to the constructor.
        services.AddSingleton<IManifestService>(sp => new ManifestService(sp.GetRequiredService<System.Net.Http.HttpClient>(), sp.GetRequiredService<ILoggingService>(), sp.GetRequiredService<ISettingsService>().LoadSettings().ServerBaseUrl));
        services.AddSingleton<IDownloadService, DownloadService>();
        services.AddSingleton<IConfigXmlService, ConfigXmlService>();
        services.AddSingleton<IVersionTrackingService, VersionTrackingService>();
        services.AddSingleton<ICleanupService, CleanupService>();
        services.AddSingleton<IInstallationService, InstallationService>();
        
        // Background Services
        services.AddSingleton<IBackgroundUpdateService, BackgroundUpdateService>();
        // LoadSettings runs when the singleton is first resolved, so a later change to
        // ServerBaseUrl does not reach an already-created service.
        services.AddSingleton<IAppUpdateService>(sp => new AppUpdateService(sp.GetRequiredService<System.Net.Http.HttpClient>(), sp.GetRequiredService<ILoggingService>(), sp.GetRequiredService<ISettingsService>().LoadSettings().ServerBaseUrl));

        // ViewModels
        services.AddTransient<MainViewModel>();

        // Views
        services.AddTransient<MainWindow>();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // Any exception from the base startup or from StartupCore is shown in a message box
            // and ends the process with exit code 1.
            base.OnStartup(e);
            StartupCore(e);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed during startup:\n\n{ex}\n\nInner: {ex.InnerException?.Message}",
                "RallaNia Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }
    }

    private void StartupCore(StartupEventArgs e)
    {
        _logger = _serviceProvider.GetRequiredService<ILoggingService>();
        _logger.Info("=== RallaNia Updater Started ===");
        _logger.Info($"Version: {Assembly.GetExecutingAssembly().GetName().Version}");
        _logger.Info($"OS: {Environment.OSVersion}");
        _logger.Info($".NET Runtime: {Environment.Version}");
        _logger.Info($"Start minimized: {_startMinimized}");

        // Register global exception handler
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        // This handler only logs. UI-thread exceptions go to the dispatcher handler, which also
        // keeps the app running.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        // Load settings
        _settingsService = _serviceProvider.GetRequiredService<ISettingsService>();
        _settings = _settingsService.LoadSettings();

        // Override start minimized from settings if not from command line
        if (!_startMinimized && _settings.StartMinimized)
        {
            // The saved setting can only switch minimized start on; it cannot switch off a
            // command-line request.
            _startMinimized = true;
        }

        // Initialize tray icon
        _trayIconService = _serviceProvider.GetRequiredService<ITrayIconService>();
        // The icon is initialized before its events are subscribed and before anything calls Show.
        _trayIconService.Initialize();
        _trayIconService.ShowRequested += TrayIconService_ShowRequested;
        _trayIconService.CheckForUpdatesRequested += TrayIconService_CheckForUpdatesRequested;
        _trayIconService.ExitRequested += TrayIconService_ExitRequested;
        _trayIconService.SetTooltip("RallaNia Updater");

        // Show tray icon if minimize to tray is enabled
        if (_settings.MinimizeToTray)
        {
            _trayIconService.Show();
        }

        // Initialize main window
        _mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
        var viewModel = _serviceProvider.GetRequiredService<MainViewModel>();

        // Apply saved settings to view model
        viewModel.SelectedTier = _settings.SelectedTier;
        viewModel.SelectedMode = _settings.SelectedMode;

        _mainWindow.DataContext = viewModel;
        // Without SetApp, the window's OnClosing and OnStateChanged have no App to consult and
        // behave as a plain window.
        _mainWindow.SetApp(this);

        // Start minimized or show window
        if (_startMinimized)
        {
            _logger.Info("Starting minimized to system tray");
            // The tray icon is shown here even when MinimizeToTray is false, because the window
            // itself is not shown.
            _trayIconService.Show();
        }
        else
        {
            _mainWindow.Show();
        }

        // Initialize background update service
        _backgroundUpdateService = _serviceProvider.GetRequiredService<IBackgroundUpdateService>();
        // The saved tier is passed to the service before Start is called.
        _backgroundUpdateService.SetTier(_settings.SelectedTier);
        _backgroundUpdateService.UpdatesFound += BackgroundUpdateService_UpdatesFound;
        _backgroundUpdateService.AppUpdateFound += BackgroundUpdateService_AppUpdateFound;

        // Start background checks if enabled
        if (_settings.AutoCheckUpdates)
        {
            // When AutoCheckUpdates is off, the service is not started here; UpdateSettings can
            // start it later.
            _backgroundUpdateService.Start(_settings.UpdateCheckIntervalMinutes);
        }
    }

    private void TrayIconService_ShowRequested(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }

    /// <summary>
    /// If the window is visible, the check runs through the view model command so the UI refreshes.
    /// Otherwise the background service is asked to check directly. Nothing happens if neither
    /// branch applies.
    /// </summary>
    private async void TrayIconService_CheckForUpdatesRequested(object? sender, EventArgs e)
    {
        _logger?.Info("Check for updates requested from tray menu");

        // Show main window and check
        if (_mainWindow?.IsVisible == true)
        {
            if (_mainWindow.DataContext is MainViewModel viewModel)
            {
                await viewModel.CheckForUpdatesCommand.ExecuteAsync(null);
            }
        }
        else if (_backgroundUpdateService != null)
        {
            await _backgroundUpdateService.CheckNowAsync();
        }
    }

    private void TrayIconService_ExitRequested(object? sender, EventArgs e)
    {
        _logger?.Info("Exit requested from tray menu");
        ExitApplication();
    }

    private void BackgroundUpdateService_UpdatesFound(object? sender, UpdatesFoundEventArgs e)
    {
        _logger?.Info($"Background service found {e.UpdateCount} updates");

        // The tray icon's update state is set whether or not notifications are enabled.
        _trayIconService?.SetUpdatesAvailable(true, e.UpdateCount);

        if (_settings?.ShowUpdateNotifications == true)
        {
            // With one update the balloon names ComponentNames[0]; with, for example, 3 updates it
            // reads "3 component updates available".
            var message = e.UpdateCount == 1
                ? $"Update available for {e.ComponentNames[0]}"
                : $"{e.UpdateCount} component updates available";

            _trayIconService?.ShowBalloonTip("RallaNia Updates Available", message);
        }

        // Update main window if visible
        if (_mainWindow?.DataContext is MainViewModel viewModel)
        {
            // The command runs through the window's Dispatcher, on its UI thread. Invoke returns
            // once the async lambda reaches its first await, not when the check completes.
            _mainWindow.Dispatcher.Invoke(async () =>
            {
                await viewModel.CheckForUpdatesCommand.ExecuteAsync(null);
            });
        }
    }

    private void BackgroundUpdateService_AppUpdateFound(object? sender, AppUpdateFoundEventArgs e)
    {
        _logger?.Info($"Background service found app update: {e.Version}");

        if (_settings?.ShowUpdateNotifications == true)
        {
            _trayIconService?.ShowBalloonTip("RallaNia Updater Update", $"Version {e.Version} is available");
        }

        // Update main window if visible
        if (_mainWindow?.DataContext is MainViewModel viewModel)
        {
            // The three view model properties are assigned on the window's UI thread.
            _mainWindow.Dispatcher.Invoke(() =>
            {
                viewModel.AppUpdateAvailable = true;
                viewModel.AppUpdateVersion = e.Version;
                viewModel.AppUpdateChangelog = e.Changelog;
            });
        }
    }

    public void ShowMainWindow()
    {
        // If no window exists, a new window and a new MainViewModel are resolved and linked back
        // to this App.
        if (_mainWindow == null)
        {
            _mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            _mainWindow.DataContext = _serviceProvider.GetRequiredService<MainViewModel>();
            _mainWindow.SetApp(this);
        }

        _mainWindow.Show();
        // The window state is restored after Show, and Activate and Focus bring a minimized or
        // hidden window to the front.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
        _mainWindow.Focus();

        _logger?.Debug("Main window shown");
    }

    public void MinimizeToTray()
    {
        // When MinimizeToTray is off this does nothing, and the window keeps its current state.
        if (_settings?.MinimizeToTray == true)
        {
            _mainWindow?.Hide();
            _trayIconService?.Show();
            _logger?.Debug("Minimized to tray");
        }
    }

    /// <summary>
    /// Returns true to let the window close and false to cancel the close. _isExiting is checked
    /// first, so the Close issued by ExitApplication is never turned into a hide.
    /// </summary>
    public bool HandleMainWindowClosing()
    {
        if (_isExiting)
        {
            return true; // Allow close on exit
        }

        if (_settings?.MinimizeToTray == true)
        {
            MinimizeToTray();
            return false; // Cancel close
        }

        return true; // Allow close
    }

    public void SaveSettings()
    {
        // Tier and mode are read from the current view model. Nothing is saved if either the
        // settings or the window's view model is missing.
        if (_settings != null && _mainWindow?.DataContext is MainViewModel viewModel)
        {
            _settings.SelectedTier = viewModel.SelectedTier;
            _settings.SelectedMode = viewModel.SelectedMode;
            _settingsService?.SaveSettings(_settings);
        }
    }

    public UserSettings? GetSettings()
    {
        // This is the live object, not a copy; changes made to it are persisted only by
        // SaveSettings or UpdateSettings.
        return _settings;
    }

    public void UpdateSettings(Action<UserSettings> updateAction)
    {
        if (_settings != null)
        {
            // The caller's changes go into the live settings, which are saved before the
            // run-at-startup and timer state are applied.
            updateAction(_settings);
            _settingsService?.SaveSettings(_settings);
            
            // Apply startup settings
            _settingsService?.SetRunAtStartup(_settings.RunAtStartup);
            
            // Update background check timer
            if (_settings.AutoCheckUpdates)
            {
                // Start is called only when the service is not running, so a running timer keeps
                // the interval it was started with.
                if (_backgroundUpdateService?.IsRunning != true)
                {
                    _backgroundUpdateService?.Start(_settings.UpdateCheckIntervalMinutes);
                }
            }
            else
            {
                _backgroundUpdateService?.Stop();
            }
        }
    }

    public void ExitApplication()
    {
        // This must come before the window is closed. SaveSettings also runs while the window and
        // its view model still exist.
        _isExiting = true;

        // Save settings before exit
        SaveSettings();

        // Stop background service
        _backgroundUpdateService?.Stop();
        // The background service is stopped before it is disposed.
        _backgroundUpdateService?.Dispose();

        // Hide and dispose tray icon
        _trayIconService?.Hide();
        _trayIconService?.Dispose();

        // Close main window
        _mainWindow?.Close();

        _logger?.Info("=== RallaNia Updater Shutdown ===");

        // Shutdown ends the application and raises OnExit.
        Shutdown();
    }

    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _logger?.Error("Unhandled UI exception", e.Exception);
        MessageBox.Show($"An unexpected error occurred:\n\n{e.Exception.Message}\n\nPlease check the log file for details.",
            "RallaNia Updater Error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the message box.
        e.Handled = true;
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // If ExceptionObject is not an Exception, nothing is logged.
        if (e.ExceptionObject is Exception ex)
        {
            _logger?.Error("Unhandled domain exception", ex);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // OnExit runs on every shutdown path, including ones that do not go through
        // ExitApplication.
        _logger?.Info("=== RallaNia Updater Shutdown ===");
        base.OnExit(e);
    }
}
