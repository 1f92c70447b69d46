/*
 * Tracks download progress and status for the launcher window and forwards each change to the page
 * in the WebView2 control through a communication manager that is attached after construction. It
 * keeps two progress values, overall and current file, and every update resends both together with
 * the latest status string, queued onto the form's UI thread with BeginInvoke. Status strings act
 * as keys: the checking key zeroes both values, and any ready key sets both to 100 before status
 * and progress are sent. Error and info boxes run through Invoke on the form's thread. Warnings go
 * to the page when a communication manager is set.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using NORBEZA.Omega.Managers;
using NORBEZA.Omega.Models;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Manages UI updates and interactions for the NORBEZA Launcher.
    /// Handles progress indication, status messages, and UI controls state.
    /// Now uses WebView2 to send progress and status updates to React HUD.
    /// </summary>
    public class UIManager : IDisposable
    {
        #region Fields and Constants

        private readonly LoggingManager _loggingManager;
        private readonly Form _mainForm;
        private WebView2CommunicationManager _webView2CommunicationManager;

        private bool _disposed = false;
        /// <summary>
        /// Overall and current-file progress as last set, stored with no clamping. The page
        /// receives both in one message, so changing one value still resends the other's last
        /// value; 100 is the full value used by SetComplete and the ready statuses.
        /// </summary>
        private int _internalCompleteProgress = 0;
        private int _internalCurrentProgress = 0;
        /// <summary>
        /// Latest status key. A queued progress message reads this field when it runs on the UI
        /// thread, so it carries the status current at send time, not at queue time.
        /// </summary>
        private string _internalStatus = "";

        #endregion

        #region Properties

        /// <summary>
        /// Found by control name in InitializeControls. It stays null if the form has no such
        /// control or the control is of another type, and UpdateWebView then does nothing.
        /// </summary>
        private WebView2 _webView;
        private PictureBox _settingsButton;

        private bool _isDownloading = false;
        private bool _isGameRunning = false;
        private string _internalLauncherVersion = "";

        #endregion

        #region Events

        public event Action<bool> OnGameStateChanged;
        /// <summary>
        /// Progress events are raised synchronously on the caller's thread, before the matching web
        /// update is queued.
        /// </summary>
        public event Action<int> OnProgressChanged;
        public event Action<int> OnCurrentFileProgressChanged;

        #endregion

        #region Constructor and Initialization

        public UIManager(LoggingManager loggingManager, Form mainForm)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
        }

        /// <summary>
        /// Until this is called, progress and status updates still change the stored values and
        /// raise events, but nothing reaches the page, and ShowWarning falls back to a message box.
        /// Passing null detaches the manager again.
        /// </summary>
        public void SetWebView2CommunicationManager(WebView2CommunicationManager webView2CommunicationManager)
        {
            _webView2CommunicationManager = webView2CommunicationManager;
        }

        public void InitializeControls()
        {
            try
            {
                // With searchAllChildren true, nested containers are searched too; if several
                // controls share the name, only the first match is kept.
                var webViewControl = _mainForm.Controls.Find("webView21", true);
                _webView = webViewControl.Length > 0 ? webViewControl[0] as WebView2 : null;

                var settingsButtonControl = _mainForm.Controls.Find("settingsBTN", true);
                _settingsButton = settingsButtonControl.Length > 0 ? settingsButtonControl[0] as PictureBox : null;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error initializing UI controls", ex);
                throw;
            }
        }

        #endregion

        #region Progress Management

        /// <summary>
        /// Example: after UpdateCurrentFileProgress(40), UpdateProgress(75) sends 75 overall and 40
        /// for the current file.
        /// </summary>
        public void UpdateProgress(int progress)
        {
            try
            {
                _internalCompleteProgress = progress;
                OnProgressChanged?.Invoke(progress);
                SendProgressUpdateToWeb(progress, _internalCurrentProgress);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error updating progress: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Mirror of UpdateProgress: only the current-file value changes, and the stored overall
        /// value is resent unchanged.
        /// </summary>
        public void UpdateCurrentFileProgress(int progress)
        {
            try
            {
                _internalCurrentProgress = progress;
                OnCurrentFileProgressChanged?.Invoke(progress);
                SendProgressUpdateToWeb(_internalCompleteProgress, progress);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error updating current file progress: " + ex.Message, ex);
            }
        }

        public void UpdateStatus(string status)
        {
            try
            {
                // Null becomes an empty string, so comparisons and the page never see null.
                _internalStatus = status ?? string.Empty;

                // Matching ignores case, so "Checking_Updates" also zeroes both values and
                // "READY_TO_PLAY" sets them to 100. Any other key leaves progress as it was.
                if (string.Equals(_internalStatus, "checking_updates", StringComparison.OrdinalIgnoreCase))
                {
                    _internalCompleteProgress = 0;
                    _internalCurrentProgress = 0;
                }
                else if (IsReadyStatus(_internalStatus))
                {
                    _internalCompleteProgress = 100;
                    _internalCurrentProgress = 100;
                }

                // Status is queued before progress, and both go through BeginInvoke on the same
                // form, so the page receives them in this order.
                SendStatusUpdateToWeb(_internalStatus);
                SendProgressUpdateToWeb(_internalCompleteProgress, _internalCurrentProgress);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error updating status: " + ex.Message, ex);
            }
        }

        public void UpdatePatchVersion(string versionInfo)
        {
        }

        public void UpdateLauncherVersion(string version)
        {
            try
            {
                _internalLauncherVersion = version ?? string.Empty;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error updating launcher version: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Raises OnGameStateChanged on every call, even when the value is unchanged; nothing is
        /// sent to the page here.
        /// </summary>
        public void SetGameRunning(bool isRunning)
        {
            _isGameRunning = isRunning;
            OnGameStateChanged?.Invoke(isRunning);
        }

        /// <summary>
        /// Each call below sends its own update, so the page gets two 0/0 progress messages, then
        /// an empty status and a third 0/0 message. An empty status matches neither the checking
        /// key nor a ready key, so it keeps the zeroed values.
        /// </summary>
        public void ResetProgress()
        {
            _internalCompleteProgress = 0;
            _internalCurrentProgress = 0;
            UpdateProgress(0);
            UpdateCurrentFileProgress(0);
            UpdateStatus("");
        }

        /// <summary>
        /// UpdateStatus with a ready key already sets both values to 100 and sends them. The next
        /// two calls resend 100 and also raise OnProgressChanged and OnCurrentFileProgressChanged,
        /// which UpdateStatus does not raise.
        /// </summary>
        public void SetComplete()
        {
            UpdateStatus("game_ready_to_play");
            UpdateProgress(100);
            UpdateCurrentFileProgress(100);
        }

        #endregion

        #region MessageBox Methods

        public void ShowError(string message, string title = "Error")
        {
            // Invoke blocks the calling thread until the dialog is closed, because the box runs on
            // the form's thread; when called on the UI thread it runs the delegate directly.
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    MessageBox.Show(_mainForm, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    _loggingManager.LogError("Error showing error dialog: " + ex.Message, ex);
                }
            }));
        }

        /// <summary>
        /// When a communication manager is attached, both strings are passed unchanged to
        /// SendWarning. In the fallback box the same strings are shown verbatim as text and
        /// caption. The outer catch also covers a failing Invoke.
        /// </summary>
        public void ShowWarning(string messageKey, string titleKey = "Warning")
        {
            try
            {
                if (_webView2CommunicationManager != null)
                {
                    _webView2CommunicationManager.SendWarning(messageKey, titleKey);
                }
                else
                {
                    _mainForm.Invoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            MessageBox.Show(_mainForm, messageKey, titleKey, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        catch (Exception ex)
                        {
                            _loggingManager.LogError("Error showing warning dialog: " + ex.Message, ex);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error showing warning: " + ex.Message, ex);
            }
        }

        public void ShowInfo(string message, string title = "Information")
        {
            // Same blocking Invoke pattern as ShowError, with an information icon.
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    MessageBox.Show(_mainForm, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    _loggingManager.LogError("Error showing info dialog: " + ex.Message, ex);
                }
            }));
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Returns the stored overall value, which can run ahead of what the page shows while a
        /// queued update has not yet run.
        /// </summary>
        public int GetCurrentProgress()
        {
            return _internalCompleteProgress;
        }

        public int GetCurrentFileProgress()
        {
            return _internalCurrentProgress;
        }

        public string GetCurrentStatus()
        {
            return _internalStatus;
        }

        public bool IsDownloading()
        {
            return _isDownloading;
        }

        public void SetDownloading(bool isDownloading)
        {
            _isDownloading = isDownloading;
        }

        public bool IsGameRunning()
        {
            return _isGameRunning;
        }

        public void UpdateWebView(string url)
        {
            // Returns before marshaling when the control was never found, so callers get no error.
            if (_webView == null) return;

            _mainForm.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(url))
                    {
                        // new Uri throws for relative or malformed strings; that is caught and
                        // logged inside the delegate, and the current page stays loaded. A null or
                        // empty url is ignored.
                        _webView.Source = new Uri(url);
                    }
                }
                catch (Exception ex)
                {
                    _loggingManager.LogError("Error updating web view: " + ex.Message, ex);
                }
            }));
        }

        public string GetWebViewSource()
        {
            // Returns an empty string rather than null when there is no control or no source.
            return _webView?.Source?.ToString() ?? string.Empty;
        }

        #endregion

        #region WebView2 HUD Communication

        private void SendProgressUpdateToWeb(int completeProgress, int currentProgress)
        {
            try
            {
                // Checked before BeginInvoke because BeginInvoke throws when the form has no
                // window handle yet, or no longer has one. Updates made then are dropped, not
                // saved for later.
                if (_disposed || !_mainForm.IsHandleCreated)
                    return;

                if (_webView2CommunicationManager != null)
                {
                    // completeProgress and currentProgress are parameters captured by the lambda,
                    // so the message carries these numbers even if newer updates arrive before it
                    // runs.
                    _mainForm.BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            _webView2CommunicationManager.SendProgressUpdate(completeProgress, currentProgress, _internalStatus);
                        }
                        catch (Exception ex)
                        {
                            _loggingManager.LogError("Error sending progress update to web (UI thread): " + ex.Message);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending progress update to web: " + ex.Message);
            }
        }

        /// <summary>
        /// Same gating as the progress sender; the status text is captured when the update is
        /// queued.
        /// </summary>
        private void SendStatusUpdateToWeb(string status)
        {
            try
            {
                if (_disposed || !_mainForm.IsHandleCreated)
                    return;

                if (_webView2CommunicationManager != null)
                {
                    _mainForm.BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            _webView2CommunicationManager.SendStatusUpdate(status);
                        }
                        catch (Exception ex)
                        {
                            _loggingManager.LogError("Error sending status update to web (UI thread): " + ex.Message);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending status update to web: " + ex.Message);
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only statuses are never ready. The three keys are compared
        /// whole with case ignored, so a key with surrounding spaces does not match.
        /// </summary>
        private static bool IsReadyStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return false;

            return string.Equals(status, "game_ready_to_play", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "all_files_up_to_date", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "ready_to_play", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Only sets the flag. Afterwards the two web senders return early, while the setters,
        /// events and dialogs keep working.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
