/*
 * Keeps the launcher window reachable from the notification area while it is hidden. The
 * constructor builds a NotifyIcon that starts invisible and has a two-item context menu.
 * MinimizeToTray hides the parent form, shows the icon and pops a balloon tip. RestoreFromTray
 * reverses that and forces the form to the front. Double-clicking the icon, clicking the balloon
 * and choosing the first menu item all restore the form and then raise OnRestoreRequested. The
 * second menu item only raises OnExitRequested, so closing is left to subscribers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NorbeRen.Properties;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Manages system tray functionality for NORBEZA Omega launcher
    /// </summary>
    public class SystemTrayManager : IDisposable
    {
        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _contextMenu;
        private Form _parentForm;
        private LoggingManager _loggingManager;
        /// <summary>
        /// Set only by MinimizeToTray and RestoreFromTray. SetVisible changes the icon without
        /// touching this flag, so the flag reflects the last minimize or restore, not the icon's
        /// current visibility.
        /// </summary>
        private bool _isMinimizedToTray = false;
        private bool _autoMinimizeOnPlay = true;

        public event Action OnRestoreRequested;
        public event Action OnExitRequested;

        public bool IsMinimizedToTray => _isMinimizedToTray;
        public bool AutoMinimizeOnPlay
        {
            get => _autoMinimizeOnPlay;
            set => _autoMinimizeOnPlay = value;
        }
        /// <summary>
        /// Exposes the underlying icon so callers can change it directly; changes made that way
        /// skip the logging wrappers below.
        /// </summary>
        public NotifyIcon NotifyIcon => _notifyIcon;

        public SystemTrayManager(Form parentForm, LoggingManager loggingManager, bool autoMinimizeOnPlay = true)
        {
            // Both dependencies are required up front because every handler logs through
            // _loggingManager and every minimize or restore acts on the parent form.
            _parentForm = parentForm ?? throw new ArgumentNullException(nameof(parentForm));
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _autoMinimizeOnPlay = autoMinimizeOnPlay;
            // Runs in the constructor, so the icon and menu exist before any public method is
            // called; if it fails, the exception is rethrown and construction fails.
            InitializeSystemTray();
        }

        private void InitializeSystemTray()
        {
            try
            {
                // Create notify icon
                _notifyIcon = new NotifyIcon
                {
                    Icon = Resources.favicon,
                    Visible = false, // Only visible when minimized to tray
                };

                // Set double-click handler
                _notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;

                // Set balloon tip click handler
                _notifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;

                // Create context menu
                _contextMenu = new ContextMenuStrip();

                var openMenuItem = new ToolStripMenuItem("Maximize Launcher");
                var closeMenuItem = new ToolStripMenuItem("Exit Launcher");

                // Both menu items route into the same methods the icon events use, so restoring
                // from the menu behaves exactly like a double-click.
                openMenuItem.Click += OpenMenuItem_Click;
                closeMenuItem.Click += CloseMenuItem_Click;

                _contextMenu.Items.Add(openMenuItem);
                _contextMenu.Items.Add(closeMenuItem);

                _notifyIcon.ContextMenuStrip = _contextMenu;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Failed to initialize system tray manager", ex);
                // Rethrown after logging so that a tray that could not be built fails the
                // constructor, instead of returning a manager whose icon or menu fields are null.
                throw;
            }
        }

        public void MinimizeToTray()
        {
            try
            {
                if (_parentForm == null) return;

                // Hiding the form takes it off the taskbar; the icon made visible next is then the
                // way back.
                _parentForm.Hide();
                _notifyIcon.Visible = true;
                _isMinimizedToTray = true;

                // Show balloon tip
                _notifyIcon.BalloonTipTitle = "Dragon Ball Online Omega Launcher";
                _notifyIcon.BalloonTipText = "The Launcher has been minimized to the system tray.";
                // The balloon is shown directly here because the icon has just become visible; the
                // timeout is in milliseconds, so 3000 asks for three seconds.
                _notifyIcon.ShowBalloonTip(3000);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Failed to minimize to system tray", ex);
            }
        }

        public void RestoreFromTray()
        {
            try
            {
                if (_parentForm == null) return;

                _parentForm.Show();
                // Show alone leaves a form that was minimized still minimized, so the window state
                // is reset to Normal.
                _parentForm.WindowState = FormWindowState.Normal;
                _notifyIcon.Visible = false;
                _isMinimizedToTray = false;

                // Bring to front
                _parentForm.TopMost = true;
                // Setting TopMost just above and clearing it below lifts the window over other
                // applications, which BringToFront and Activate alone may not achieve while
                // another process holds the foreground. Clearing it afterwards keeps the launcher
                // from staying pinned above everything.
                _parentForm.BringToFront();
                _parentForm.Activate();
                _parentForm.Focus();
                _parentForm.TopMost = false;

                _loggingManager.LogInfo("Launcher restored from system tray");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Failed to restore from system tray", ex);
            }
        }

        /// <summary>
        /// Only shows a balloon while the icon is visible, that is after MinimizeToTray or
        /// SetVisible(true); otherwise the call is silently dropped. The timeout is in
        /// milliseconds.
        /// </summary>
        public void ShowBalloonTip(string title, string text, int timeout = 3000)
        {
            try
            {
                if (_notifyIcon != null && _notifyIcon.Visible)
                {
                    _notifyIcon.BalloonTipTitle = title;
                    _notifyIcon.BalloonTipText = text;
                    _notifyIcon.ShowBalloonTip(timeout);
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Failed to show balloon tip", ex);
            }
        }

        /// <summary>
        /// Restores first and then notifies, so OnRestoreRequested subscribers see a shown form
        /// with IsMinimizedToTray already false. RestoreFromTray catches its own errors, so the
        /// event still fires even if restoring failed.
        /// </summary>
        private void NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                RestoreFromTray();
                OnRestoreRequested?.Invoke();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error in NotifyIcon double-click handler", ex);
            }
        }

        private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            try
            {
                RestoreFromTray();
                OnRestoreRequested?.Invoke();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error in BalloonTip click handler", ex);
            }
        }

        private void OpenMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                RestoreFromTray();
                OnRestoreRequested?.Invoke();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error in OpenMenuItem click handler", ex);
            }
        }

        /// <summary>
        /// Does not close the form or dispose anything itself; with no subscriber attached,
        /// choosing the exit item does nothing.
        /// </summary>
        private void CloseMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                OnExitRequested?.Invoke();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error in CloseMenuItem click handler", ex);
            }
        }

        /// <summary>
        /// Does nothing if the icon was never created; errors from the assignment are logged and
        /// the previous icon stays.
        /// </summary>
        public void UpdateIcon(Icon icon)
        {
            try
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Icon = icon;
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Failed to update system tray icon", ex);
            }
        }

        /// <summary>
        /// NotifyIcon rejects tooltip text above its length limit by throwing; that exception is
        /// caught and logged here, and the old tooltip remains.
        /// </summary>
        public void UpdateTooltip(string text)
        {
            try
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Text = text;
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Failed to update system tray tooltip", ex);
            }
        }

        /// <summary>
        /// Changes only the icon. The form and _isMinimizedToTray stay as they are, and a visible
        /// icon also lets ShowBalloonTip display balloons.
        /// </summary>
        public void SetVisible(bool visible)
        {
            try
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = visible;
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Failed to set system tray visibility", ex);
            }
        }

        /// <summary>
        /// Disposing the NotifyIcon removes it from the notification area, and the menu is released
        /// separately. A second call disposes already-disposed components, which is harmless, but
        /// it logs again.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _notifyIcon?.Dispose();
                _contextMenu?.Dispose();
                _loggingManager.LogInfo("System tray manager disposed");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error disposing system tray manager", ex);
            }
        }
    }
}
