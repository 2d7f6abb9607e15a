using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace TelsaRel.Services;

/// <summary>
/// Service for managing the system tray icon and its context menu
/// </summary>
public class TrayIconService : ITrayIconService, IDisposable
{
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _contextMenu;
    private readonly ILoggingService _logger;
    private bool _updatesAvailable;
    private Icon? _normalIcon;
    private Icon? _updateIcon;

    /// <summary>
    /// Event raised when the user requests to show the main window
    /// </summary>
    public event EventHandler? ShowRequested;

    /// <summary>
    /// Event raised when the user requests to check for updates
    /// </summary>
    public event EventHandler? CheckForUpdatesRequested;

    /// <summary>
    /// Event raised when the user requests to exit the application
    /// </summary>
    public event EventHandler? ExitRequested;

    /// <summary>
    /// Until Initialize runs, Show, Hide, SetTooltip and ShowBalloonTip do nothing, because the
    /// NotifyIcon is still null.
    /// </summary>
    public TrayIconService(ILoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Initializes the tray icon with a context menu
    /// </summary>
    public void Initialize()
    {
        _logger.Debug("Initializing system tray icon");

        // Icons are loaded first so the NotifyIcon below always gets a non-null icon.
        LoadIcons();

        _contextMenu = new ContextMenuStrip();

        var showItem = new ToolStripMenuItem("Show RallaNia Updater");
        // Bold marks the default action, which matches the double-click handler.
        showItem.Font = new Font(showItem.Font, System.Drawing.FontStyle.Bold);
        showItem.Click += (s, e) => ShowRequested?.Invoke(this, EventArgs.Empty);
        _contextMenu.Items.Add(showItem);

        _contextMenu.Items.Add(new ToolStripSeparator());

        var checkItem = new ToolStripMenuItem("Check for Updates");
        checkItem.Click += (s, e) => CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty);
        _contextMenu.Items.Add(checkItem);

        _contextMenu.Items.Add(new ToolStripSeparator());

        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += (s, e) => ExitRequested?.Invoke(this, EventArgs.Empty);
        _contextMenu.Items.Add(exitItem);

        // The icon starts hidden and only appears in the tray once Show is called.
        _notifyIcon = new NotifyIcon
        {
            Icon = _normalIcon,
            Text = "RallaNia Updater",
            ContextMenuStrip = _contextMenu,
            Visible = false
        };

        _notifyIcon.DoubleClick += (s, e) => ShowRequested?.Invoke(this, EventArgs.Empty);

        _logger.Debug("System tray icon initialized");
    }

    private void LoadIcons()
    {
        // Try to load from WPF resources first
        try
        {
            var iconUri = new Uri("pack://application:,,,/Resources/rallania-icon.ico", UriKind.Absolute);
            // A missing resource can show up as null or as an exception. Both lead to the file
            // fallback.
            var streamInfo = Application.GetResourceStream(iconUri);
            if (streamInfo is not null)
            {
                using var iconStream = streamInfo.Stream;
                _normalIcon = new Icon(iconStream);
                // Both fields hold the same instance. Dispose relies on this so the icon is not
                // disposed twice.
                _updateIcon = _normalIcon; // Same icon for both states
                _logger.Debug("Loaded tray icon from WPF resource");
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Could not load icon from WPF resource: {ex.Message}");
        }

        // Fallback: try to load from file path
        try
        {
            // BaseDirectory is the executable's folder, so the icon file must sit in Resources
            // next to the executable.
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var iconPath = Path.Combine(appDir, "Resources", "rallania-icon.ico");
            if (File.Exists(iconPath))
            {
                _normalIcon = new Icon(iconPath);
                _updateIcon = _normalIcon;
                _logger.Debug($"Loaded tray icon from file: {iconPath}");
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Could not load icon from file: {ex.Message}");
        }

        // Last resort: use system icon
        _normalIcon = SystemIcons.Application;
        // The shared system icon is excluded from disposal in Dispose.
        _updateIcon = SystemIcons.Application;
        _logger.Warning("Could not load custom icon, using system default");
    }

    /// <summary>
    /// Sets the tooltip text displayed when hovering over the tray icon
    /// </summary>
    public void SetTooltip(string text)
    {
        // Text over 63 characters is cut to 60 plus "...", giving exactly 63. For example, 70
        // characters become 63.
        if (_notifyIcon is not null)
        {
            // NotifyIcon text has a 63 character limit
            _notifyIcon.Text = text.Length > 63 ? text[..60] + "..." : text;
        }
    }

    /// <summary>
    /// Shows a balloon notification in the system tray
    /// </summary>
    public void ShowBalloonTip(string title, string message, bool isError = false)
    {
        if (_notifyIcon is not null)
        {
            var icon = isError ? ToolTipIcon.Error : ToolTipIcon.Info;
            // The 5000 ms timeout is only a hint. Windows may show the balloon for a different
            // time.
            _notifyIcon.ShowBalloonTip(5000, title, message, icon);
            _logger.Debug($"Showed balloon tip: {title} - {message}");
        }
    }

    /// <summary>
    /// Updates the tray icon to indicate whether updates are available
    /// </summary>
    public void SetUpdatesAvailable(bool available, int updateCount = 0)
    {
        _updatesAvailable = available;

        if (_notifyIcon is not null)
        {
            // Passing available as true with a count of 0 still shows the up-to-date text. A count
            // of 1 gives "1 update available", and 3 gives "3 updates available".
            if (available && updateCount > 0)
            {
                SetTooltip($"RallaNia Updater - {updateCount} update{(updateCount > 1 ? "s" : "")} available");
            }
            else
            {
                SetTooltip("RallaNia Updater - All components up to date");
            }
        }
    }

    /// <summary>
    /// Shows the tray icon in the system tray
    /// </summary>
    public void Show()
    {
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = true;
            _logger.Debug("Tray icon shown");
        }
    }

    /// <summary>
    /// Hides the tray icon from the system tray
    /// </summary>
    public void Hide()
    {
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _logger.Debug("Tray icon hidden");
        }
    }

    /// <summary>
    /// Releases resources used by the tray icon service
    /// </summary>
    public void Dispose()
    {
        _logger.Debug("Disposing tray icon service");

        if (_notifyIcon is not null)
        {
            // The icon is hidden before disposal so it does not linger in the tray until the mouse
            // passes over it.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _contextMenu?.Dispose();
        _contextMenu = null;

        // Only dispose icons that were loaded from files, not system icons
        if (_normalIcon is not null && _normalIcon != SystemIcons.Application)
        {
            _normalIcon.Dispose();
        }

        // This is skipped when the field is the same instance as _normalIcon, which LoadIcons
        // always sets.
        if (_updateIcon is not null && _updateIcon != SystemIcons.Application && _updateIcon != _normalIcon)
        {
            _updateIcon.Dispose();
        }
    }
}
