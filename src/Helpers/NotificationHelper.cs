using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace WhatsAppClientApp.Classes.Helpers
{
    /// <summary>
    /// Holds a single shared tray icon and application icon for the whole process. Both are created
    /// lazily on first use.
    /// </summary>
    public static class NotificationHelper
    {
        // Notification icon for system tray
        private static NotifyIcon _notifyIcon;
        
        // Application icon
        private static Icon _appIcon;
        
        /// <summary>
        /// Gets the application icon for use in forms and notifications.
        /// </summary>
        public static Icon AppIcon
        {
            get
            {
                // If the resource is missing or fails to load, _appIcon stays null and loading is
                // tried again on every access.
                if (_appIcon == null)
                {
                    LoadAppIcon();
                }
                return _appIcon;
            }
        }
        
        /// <summary>
        /// Loads the application icon from embedded resources.
        /// </summary>
        private static void LoadAppIcon()
        {
            try
            {
                // The resource name must match the project's default namespace, folder and file
                // name exactly, or the stream is null.
                using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WhatsAppClientApp.Resources.Message.ico"))
                {
                    if (iconStream != null)
                    {
                        // The Icon is created inside the using block. It is kept in the static
                        // field and is never disposed here.
                        _appIcon = new Icon(iconStream);
                    }
                }
            }
            catch
            {
                // Not throwing exception here as this is a helper function
            }
        }
        
        /// <summary>
        /// Gets the notification icon, initializing it if necessary.
        /// </summary>
        public static NotifyIcon NotifyIcon
        {
            get
            {
                if (_notifyIcon == null)
                {
                    InitializeNotificationIcon();
                }
                return _notifyIcon;
            }
        }

        /// <summary>
        /// Initializes the notification icon with the application icon.
        /// </summary>
        private static void InitializeNotificationIcon()
        {
            // A tray icon with a null Icon is not shown in the tray, so this depends on AppIcon
            // having loaded.
            _notifyIcon = new NotifyIcon();
            _notifyIcon.Icon = AppIcon;
            // The icon is made visible right away, because balloon tips only appear for a visible
            // tray icon.
            _notifyIcon.Visible = true;
        }

        /// <summary>
        /// Shows a balloon tip with the specified title and text.
        /// </summary>
        /// <param name="title">The title of the balloon tip.</param>
        /// <param name="text">The text to display in the balloon tip.</param>
        /// <param name="icon">The icon to display in the balloon tip.</param>
        /// <param name="timeout">The time in milliseconds to display the balloon tip.</param>
        public static void ShowBalloonTip(string title, string text, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 3000)
        {
            if (_notifyIcon == null)
            {
                InitializeNotificationIcon();
            }
            
            // Each call overwrites the previous balloon content, so only the latest tip is shown.
            _notifyIcon.BalloonTipTitle = title;
            _notifyIcon.BalloonTipText = text;
            _notifyIcon.BalloonTipIcon = icon;
            // The timeout is only a hint, because Windows applies its own minimum and maximum
            // display times.
            _notifyIcon.ShowBalloonTip(timeout);
        }

        /// <summary>
        /// Disposes the notification icon.
        /// </summary>
        public static void DisposeNotifyIcon()
        {
            if (_notifyIcon != null)
            {
                // Hiding the icon before Dispose keeps a stale icon from staying in the tray until
                // the mouse passes over it. After this call, the next use creates a new icon.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }
    }
}
