/*
 * Edits a copy of the user's settings. The constructor copies six fields into a new UserSettings
 * and fills the controls from it. Save reads the controls back into that copy and closes with
 * DialogResult true; Cancel closes with false. The caller reads Settings only after a true result,
 * so cancelling leaves the live settings untouched.
 */
using System.Windows;
using System.Windows.Controls;
using TelsaRel.Models;

namespace TelsaRel.Views;

/// <summary>
/// Interaction logic for SettingsDialog.xaml
/// </summary>
public partial class SettingsDialog : Window
{
    public UserSettings Settings { get; private set; }

    public SettingsDialog(UserSettings currentSettings)
    {
        InitializeComponent();
        
        // Fields not listed here keep the UserSettings defaults; the caller copies back only these
        // six.
        Settings = new UserSettings
        {
            RunAtStartup = currentSettings.RunAtStartup,
            StartMinimized = currentSettings.StartMinimized,
            MinimizeToTray = currentSettings.MinimizeToTray,
            AutoCheckUpdates = currentSettings.AutoCheckUpdates,
            UpdateCheckIntervalMinutes = currentSettings.UpdateCheckIntervalMinutes,
            ShowUpdateNotifications = currentSettings.ShowUpdateNotifications
        };

        // Initialize UI with current settings
        RunAtStartupCheckBox.IsChecked = Settings.RunAtStartup;
        StartMinimizedCheckBox.IsChecked = Settings.StartMinimized;
        MinimizeToTrayCheckBox.IsChecked = Settings.MinimizeToTray;
        AutoCheckUpdatesCheckBox.IsChecked = Settings.AutoCheckUpdates;
        ShowNotificationsCheckBox.IsChecked = Settings.ShowUpdateNotifications;

        // Set interval combo box
        foreach (ComboBoxItem item in UpdateIntervalComboBox.Items)
        {
            // Items whose Tag is not a numeric string are skipped. For example, an interval of 30
            // selects the item tagged "30". If no item matches, nothing is selected.
            if (item.Tag is string tag && int.TryParse(tag, out var value))
            {
                if (value == Settings.UpdateCheckIntervalMinutes)
                {
                    UpdateIntervalComboBox.SelectedItem = item;
                    break;
                }
            }
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        Settings.RunAtStartup = RunAtStartupCheckBox.IsChecked == true;
        Settings.StartMinimized = StartMinimizedCheckBox.IsChecked == true;
        Settings.MinimizeToTray = MinimizeToTrayCheckBox.IsChecked == true;
        Settings.AutoCheckUpdates = AutoCheckUpdatesCheckBox.IsChecked == true;
        Settings.ShowUpdateNotifications = ShowNotificationsCheckBox.IsChecked == true;

        // With no valid selection, the interval keeps the value copied in the constructor.
        if (UpdateIntervalComboBox.SelectedItem is ComboBoxItem item && 
            item.Tag is string tag && 
            int.TryParse(tag, out var interval))
        {
            Settings.UpdateCheckIntervalMinutes = interval;
        }

        // Setting DialogResult to true makes ShowDialog return true to the caller.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
