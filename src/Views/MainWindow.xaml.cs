/*
 * Main window code-behind that passes closing and minimizing to the App given through SetApp, so
 * both can hide the window to the tray when MinimizeToTray is on. It also opens a folder picker
 * for the path and the settings dialog.
 */
using System;
using System.ComponentModel;
using System.Windows;
using TelsaRel.ViewModels;
using TelsaRel.Services;

namespace TelsaRel.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private App? _app;

    public MainWindow()
    {
        InitializeComponent();
    }

    public void SetApp(App app)
    {
        _app = app;
    }

    /// <summary>
    /// If HandleMainWindowClosing returns false, the close is cancelled and the window is hidden
    /// instead; without an App the close proceeds normally.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Check if we should minimize to tray instead of closing
        if (_app != null)
        {
            if (!_app.HandleMainWindowClosing())
            {
                e.Cancel = true;
                return;
            }
        }

        base.OnClosing(e);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);

        // Handle minimize to tray on minimize
        if (WindowState == WindowState.Minimized)
        {
            // The setting is checked here and again inside MinimizeToTray. When it is off, the
            // window simply stays minimized.
            var settings = _app?.GetSettings();
            if (settings?.MinimizeToTray == true)
            {
                _app?.MinimizeToTray();
            }
        }
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select NinjaTrader 8 Folder"
        };

        // A cancelled picker leaves the current path unchanged.
        if (dialog.ShowDialog() == true)
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.SetNinjaTraderPath(dialog.FolderName);
            }
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = _app?.GetSettings();
        if (settings == null) return;

        var dialog = new SettingsDialog(settings)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            // Only the six fields edited in the dialog are copied into the live settings;
            // SelectedTier and SelectedMode are left as they are. A cancelled dialog skips this
            // step.
            _app?.UpdateSettings(s =>
            {
                s.RunAtStartup = dialog.Settings.RunAtStartup;
                s.StartMinimized = dialog.Settings.StartMinimized;
                s.MinimizeToTray = dialog.Settings.MinimizeToTray;
                s.AutoCheckUpdates = dialog.Settings.AutoCheckUpdates;
                s.UpdateCheckIntervalMinutes = dialog.Settings.UpdateCheckIntervalMinutes;
                s.ShowUpdateNotifications = dialog.Settings.ShowUpdateNotifications;
            });
        }
    }
}
