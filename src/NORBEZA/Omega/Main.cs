/*
 * Hosts the launcher's borderless window. It builds a set of managers, wires their events to the
 * UI and to a WebView2 page, and holds a splash dialog open until the page reports it is ready or
 * 45 seconds pass. Order in the constructor matters: managers and their event handlers exist
 * before the single-instance check, and WebView2 setup is started before the blocking ShowDialog
 * so that its events can end the splash. Play requests from the page go to Start_Click, which
 * either starts a file sync from the branch manifest or launches the game with branch or cached
 * server settings. Events that may arrive on worker threads are passed to the UI thread with
 * Invoke or BeginInvoke before the WebView2 manager is called.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NORBEZA.Omega.Auth;
using NORBEZA.Omega.Managers;
using NorbeRen.Properties;

namespace NORBEZA.Omega
{
    /// <summary>
    /// The form is created hidden and minimized, and stays that way until the splash closes. After
    /// that it shows a rounded, borderless window that is filled entirely by webView21.
    /// </summary>
    public class Main : Form
    {
        // Managers
        private LoggingManager _loggingManager;
        private GameProcessManager _gameProcessManager;
        private SystemTrayManager _systemTrayManager;
        private SingleInstanceManager _singleInstanceManager;
        private LanguageManager _languageManager;
        public VersionManager _versionManager;
        private FileVerificationManager _fileVerificationManager;
        private DownloadManager _downloadManager;
        private UIManager _uiManager;
        private LauncherSettingsManager _launcherSettingsManager;
        private WebView2CommunicationManager _webView2CommunicationManager;
        
        // State variables
        private bool _isGameRunning = false;
        /// <summary>
        /// Set only by the OnInitializationFailed handler. The splash FormClosed handler checks it
        /// so the main window is not revealed while the application is already exiting.
        /// </summary>
        private bool _webView2InitFailed = false;
        
        // Server configuration storage
        private string _serverIp = null;
        /// <summary>
        /// These fields start null and are filled only by OnServerConfigReceived from the page.
        /// Start_Click reads them only when the branch config has no usable IP and port.
        /// </summary>
        private string _serverPort = null;
        private string _serverBranch = null;
        
        // Window dragging support
        private const int WM_NCLBUTTONDOWN = 0xA1;
        /// <summary>
        /// When WM_NCLBUTTONDOWN is sent with HTCAPTION, Windows treats the press as a click on a
        /// title bar. This is what lets StartWindowDrag move a form that has no border.
        /// </summary>
        private const int HTCAPTION = 0x2;

        /// <summary>
        /// 45000 ms is 45 seconds, counted from splashFallbackTimer.Start() in the constructor.
        /// </summary>
        private const int SplashExitTimeoutMs = 45000;
        
        /// <summary>
        /// ReleaseCapture drops any mouse capture held by this thread, so the synthetic caption
        /// press sent afterwards can start a system move loop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The executable's folder, ending with a separator, is passed to GameProcessManager. Field
        /// initializers run before the constructor body, so the value is ready when the managers
        /// are built.
        /// </summary>
        public string appPath = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar;


        /// <summary>
        /// The constructor blocks inside startSplash.ShowDialog until the splash closes. The Shown
        /// and Load handlers are attached only after that returns, which is still before the form
        /// is first shown. Any exception is shown to the user and then rethrown.
        /// </summary>
        public Main()
        {
            try
            {
                // Initialize managers
                _loggingManager = new LoggingManager(null, true);
                // Logging is constructed first because every other manager takes it. The
                // LauncherUrl app setting has a built-in fallback when the key is absent.
                _gameProcessManager = new GameProcessManager(_loggingManager, appPath);
                _launcherSettingsManager = new LauncherSettingsManager(_loggingManager, System.Configuration.ConfigurationManager.AppSettings["LauncherUrl"] ?? "https://launcher.example");
                _systemTrayManager = new SystemTrayManager(this, _loggingManager, _launcherSettingsManager.MinimizeToTrayOnPlay);
                _singleInstanceManager = new SingleInstanceManager(_loggingManager);
                _languageManager = new LanguageManager(_loggingManager);
                _versionManager = new VersionManager(_loggingManager, _languageManager);
                _fileVerificationManager = new FileVerificationManager(_loggingManager);
                _downloadManager = new DownloadManager(_loggingManager, _fileVerificationManager, _versionManager, 5);
                _uiManager = new UIManager(_loggingManager, this);

                // Initialize WebView2 communication manager
                _webView2CommunicationManager = new WebView2CommunicationManager(
                    _loggingManager, _versionManager, _languageManager,
                    _launcherSettingsManager, _systemTrayManager,
                    _downloadManager, _fileVerificationManager, _uiManager);

                // Subscribe to manager events
                SubscribeToEvents();

                // Check for single instance before showing UI
                if (!_singleInstanceManager.CheckFirstInstance())
                {
                    _singleInstanceManager.HandleInstanceAlreadyRunning("Game Launcher");
                    // Returning here skips all window setup. The handlers from SubscribeToEvents
                    // are already attached at this point, including the OnInstanceAlreadyRunning
                    // handler that exits the process.
                    return;
                }
                
                // The form is kept hidden, off the taskbar and minimized, so that only the splash
                // is visible while WebView2 starts. Globals.pForm is set so that
                // Common.EnableStart can find this form.
                InitializeComponent();
                
                webView21.Visible = false;
                Visible = false;
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                Globals.pForm = this;
                
                var startSplash = new Splash();

                // WebView2: init failed (e.g. runtime missing)
                _webView2CommunicationManager.OnInitializationFailed += (s, e) =>
                {
                    // The flag is set before exiting so that the splash's FormClosed handler,
                    // which runs when Close is called, returns without showing the main window.
                    _webView2InitFailed = true;
                    Action exitOnMain = () =>
                    {
                        if (!startSplash.IsDisposed)
                        {
                            startSplash.Close();
                        }
                        Application.Exit();
                    };
                    // This event may be raised off the UI thread. Invoke runs the close and exit
                    // on the splash's own thread, where closing a form is allowed.
                    if (startSplash.InvokeRequired)
                    {
                        startSplash.Invoke(exitOnMain);
                    }
                    else
                    {
                        exitOnMain();
                    }
                };

                // WebView2: app loaded / CDN fetch done (or failed) - allow splash to close
                _webView2CommunicationManager.OnWebContentReady += (s, e) =>
                {
                    // MarkReadyToClose is a method on the splash form, so it is run on the
                    // splash's thread.
                    if (startSplash.InvokeRequired)
                    {
                        startSplash.Invoke(new Action(() => startSplash.MarkReadyToClose()));
                    }
                    else
                    {
                        startSplash.MarkReadyToClose();
                    }
                };

                // Splash Screen is Closed
                startSplash.FormClosed += (s, e) =>
                {
                    if (_webView2InitFailed) return; // Application.Exit already called

                    // When this arrives off the UI thread, the full show sequence runs through
                    // Invoke, including Visible and Show(). The direct branch deliberately leaves
                    // making the form visible to the message loop.
                    if (InvokeRequired)
                    {
                        Invoke(new Action(() =>
                        {
                            webView21.Visible = true;
                            Visible = true;
                            ShowInTaskbar = true;
                            WindowState = FormWindowState.Normal;
                            Show();
                            BringToFront();
                            Activate();
                        }));
                    }
                    else
                    {
                        // Application.Run shows the form, after Load and Shown below are subscribed (Mono raises Shown inside Show()).
                        webView21.Visible = true;
                        ShowInTaskbar = true;
                        WindowState = FormWindowState.Normal;
                        BringToFront();
                        Activate();
                    }
                };

                // Safety: if web content ready never fires (e.g. initial navigation stuck), close splash after timeout
                var splashFallbackTimer = new Timer { Interval = SplashExitTimeoutMs };
                // This is a Windows Forms timer, so Tick runs on the UI thread. It stops and
                // disposes itself on the first tick, so it fires at most once. If
                // OnWebContentReady has already closed the splash, the visibility check makes the
                // tick do nothing.
                splashFallbackTimer.Tick += (s, e) =>
                {
                    splashFallbackTimer.Stop();
                    splashFallbackTimer.Dispose();
                    if (!startSplash.IsDisposed && startSplash.Visible)
                    {
                        startSplash.MarkReadyToClose();
                    }
                };
                splashFallbackTimer.Start();

                // This method is async void, so it returns at its first await. Initialization then
                // continues on the message loop that ShowDialog pumps, and the events handled
                // above end the dialog.
                SetupWebView2Communication();
                // Modal call: it returns only after the splash has closed, whether by ready
                // signal, timeout or init failure.
                startSplash.ShowDialog();

                // Check for updates after form is shown and session is established
                Shown += async (s, e) =>
                {
                    // Local version data is ensured first, and the branch config is then given to
                    // VersionManager so that CheckForUpdatesAsync checks that branch. The catch
                    // matters because this handler is async void: an exception escaping it would
                    // be re-raised on the UI thread.
                    try
                    {
                        _versionManager.EnsureLocalVersionJson();

                        // Load branch configuration from server for update checks on startup
                        var branchConfig = _launcherSettingsManager?.GetBranchConfig();
                        if (branchConfig != null)
                        {
                            _versionManager.SetBranchConfig(branchConfig);
                            _loggingManager.LogInfo($"Branch config loaded on startup: {branchConfig.BranchName} (CDN: {branchConfig.BranchDownloadLink})");
                        }
                        else
                        {
                            _loggingManager.LogWarning("No branch config available on startup - update check may use local version");
                        }

                        await _versionManager.CheckForUpdatesAsync();
                    }
                    catch (Exception ex)
                    {
                        _loggingManager.LogError("Error during startup version check", ex);
                    }
                };

                // Load runs before the first paint, so the corner region is applied before the
                // user can see square corners. The launcher version label is filled in and the UI
                // is put into its finished state.
                Load += (s, e) =>
                {
                    ApplyRoundedCorners();
                    Common.EnableStart(enabled: true);
                    _uiManager.UpdateLauncherVersion(_versionManager.GetApplicationVersion());
                    _uiManager.SetComplete();
                };

            }
            catch (Exception ex)
            {
                // Shows the exception message and stack trace because logging may be the part that
                // failed. It then rethrows so the caller that creates the form still sees the
                // error.
                MessageBox.Show($"Error in form constructor: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}",
                    "Game Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw;
            }
        }

        /// <summary>
        /// Connects manager events to UIManager and to the WebView2 page. Handlers that call
        /// _webView2CommunicationManager are passed to the UI thread first. Download completion and
        /// start use BeginInvoke, so the downloader's thread continues instead of waiting for the
        /// page update.
        /// </summary>
        private void SubscribeToEvents()
        {
            // Environment.Exit ends the process immediately, without running pForm_FormClosing
            // cleanup.
            _singleInstanceManager.OnInstanceAlreadyRunning += () => Environment.Exit(0);

            // The handlers attached to OnUpdateAvailable and the other empty lambdas below do
            // nothing. Only the handlers with bodies affect behaviour.
            _versionManager.OnVersionChecked += versionInfo => _uiManager.UpdatePatchVersion(versionInfo);
            _versionManager.OnUpdateAvailable += newVersion => { };
            // After the version changes, the page is sent fresh version info on the UI thread.
            _versionManager.OnVersionUpdated += updatedVersion =>
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => _webView2CommunicationManager?.SendInitialVersionInfo()));
                    return;
                }
                _webView2CommunicationManager?.SendInitialVersionInfo();
            };
            _versionManager.OnStatusUpdate += status => _uiManager.UpdateStatus(status);
            // VersionManager raises this when local files must be synced. The download is started
            // without awaiting, so the event's raiser is not held up, and any failure is handled
            // inside BeginManifestDownloadAsync.
            _versionManager.OnDownloadRequired += (manifestUrl, localPath, branchServerUrl, serverVersion) =>
            {
                var branchConfig = _launcherSettingsManager?.GetBranchConfig();
                _loggingManager.LogInfo($"Manifest sync download starting (branch: {branchConfig?.BranchName ?? "unknown"}, server version: {serverVersion})");
                BeginManifestDownloadAsync(manifestUrl, localPath, branchServerUrl, serverVersion, branchConfig);
            };

            _fileVerificationManager.OnProgressChanged += progress =>
            {
                // While a download is running, DownloadManager's own progress event drives the
                // bar. Verification progress is dropped so the two sources do not alternate on the
                // same control.
                if (_downloadManager?.IsDownloadInProgress == true) return;
                _uiManager.UpdateProgress(progress);
            };
            _fileVerificationManager.OnStatusUpdate += status => _uiManager.UpdateStatus(status);
            _fileVerificationManager.OnFileVerified += filePath => { };
            _fileVerificationManager.OnFileFailed += filePath => { };
            _fileVerificationManager.OnVerificationComplete += (allValid, processedCount, failedFiles) => { };

            _downloadManager.OnProgressChanged += progress => _uiManager.UpdateProgress(progress);
            _downloadManager.OnCurrentFileProgressChanged += progress => _uiManager.UpdateCurrentFileProgress(progress);
            _downloadManager.OnStatusUpdate += status => _uiManager.UpdateStatus(status);
            _downloadManager.OnFileDownloaded += filePath => { };
            _downloadManager.OnFileFailed += filePath => { };
            _downloadManager.OnDownloadComplete += success =>
            {
                Action onComplete = () =>
                {
                    // Version info is refreshed only on success, because the files now match a new
                    // version. SendDownloadComplete is sent in both cases so the page can leave
                    // its downloading state.
                    if (success)
                    {
                        _uiManager.SetComplete();
                        _webView2CommunicationManager?.SendInitialVersionInfo();
                    }
                    _webView2CommunicationManager?.SendDownloadComplete(success);
                };
                if (InvokeRequired)
                {
                    BeginInvoke(onComplete);
                    return;
                }
                onComplete();
            };
            _downloadManager.OnDownloadStarted += isDownloading =>
            {
                // SetDownloading is called on the raising thread. Only the page notification is
                // passed to the UI thread.
                _uiManager.SetDownloading(isDownloading);
                Action onStarted = () =>
                {
                    if (isDownloading)
                    {
                        _webView2CommunicationManager?.SendDownloadStarted();
                    }
                };
                if (InvokeRequired)
                {
                    BeginInvoke(onStarted);
                    return;
                }
                onStarted();
            };
            _downloadManager.OnDownloadServerError += errorMessage =>
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => _webView2CommunicationManager?.SendDownloadServerError(errorMessage)));
                    return;
                }
                _webView2CommunicationManager?.SendDownloadServerError(errorMessage);
            };
            _downloadManager.OnInsufficientDiskSpace += statusKey =>
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => _webView2CommunicationManager?.SendInsufficientDiskSpace(statusKey)));
                    return;
                }
                _webView2CommunicationManager?.SendInsufficientDiskSpace(statusKey);
            };

            _gameProcessManager.OnGameStateChanged += isRunning =>
            {
                // The flag is updated on whatever thread raised the event. It is cleared again in
                // pForm_FormClosing.
                _isGameRunning = isRunning;
                _uiManager.SetGameRunning(isRunning);
                if (InvokeRequired)
                {
                    Invoke(new Action(() => _webView2CommunicationManager?.SendGameStateChange(isRunning)));
                    return;
                }
                _webView2CommunicationManager?.SendGameStateChange(isRunning);
            };
            _gameProcessManager.OnStatusUpdate += status => _uiManager.UpdateStatus(status);
            _gameProcessManager.OnGameExited += () =>
            {
                // The window is brought back only if the launcher went to the tray, normally after
                // a successful start with MinimizeToTrayOnPlay. BeginInvoke queues the restore to
                // run on the UI thread whether or not the event arrived there.
                if (_systemTrayManager.IsMinimizedToTray)
                {
                    BeginInvoke(new Action(_systemTrayManager.RestoreFromTray));
                }
            };
            _gameProcessManager.OnNORBEZANotFound += () =>
            {
                if (InvokeRequired)
                {
                    // The page receives a message key, not display text, in the same way status
                    // keys are passed elsewhere.
                    Invoke(new Action(() => _webView2CommunicationManager?.SendNORBEZANotFoundError("norbeza_exe_not_found_message")));
                    return;
                }
                _webView2CommunicationManager?.SendNORBEZANotFoundError("norbeza_exe_not_found_message");
            };

            _systemTrayManager.OnRestoreRequested += () => { };
            _systemTrayManager.OnExitRequested += () => Close();

            // Start_Click doubles as the handler for play requests from the page. It ignores its
            // sender and arguments.
            _webView2CommunicationManager.OnStartGameRequested += Start_Click;
            _webView2CommunicationManager.OnServerConfigReceived += OnServerConfigReceived;
            _webView2CommunicationManager.OnCloseRequested += (s, e) => CloseLauncher();
            _webView2CommunicationManager.OnMinimizeRequested += (s, e) => MinimizeLauncher();
            _webView2CommunicationManager.OnWindowDragRequested += (s, e) => StartWindowDrag();
        }

        private void pForm_Shown(object sender, EventArgs e)
        {
        }



        /// <summary>
        /// The region is a fixed shape, so it is rebuilt on every resize to match the new client
        /// size.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ApplyRoundedCorners();
        }
        
        /// <summary>
        /// The radius is 12 px, capped at half the shorter client side. For example, 1152x780 gives
        /// min(12, 390) = 12, and a 20x10 client gives min(12, 5) = 5. A zero-sized client, such as
        /// when the form is minimized, returns early and keeps the previous region.
        /// </summary>
        private void ApplyRoundedCorners()
        {
            int radius = 12;

            if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
                return;

            radius = Math.Min(radius,
                Math.Min(ClientSize.Width, ClientSize.Height) / 2);

            // The same path builds two separate Region objects, one for the form and one for the
            // WebView2 control. The path is disposed only after both are created.
            using var path = CreateRoundedRectanglePath(ClientRectangle, radius);

            Region = new Region(path);

            // Also clip WebView2 child window (top of z-order). Without this, the child
            // can stay square at the corners while the form region looks rounded.
            if (webView21 != null)
            {
                webView21.Region = new Region(path);
            }
        }

        /// <summary>
        /// Adds four quarter arcs clockwise from the top-left: 180–270, 270–360, 0–90 and 90–180
        /// degrees. Each arc sits in a diameter-sized square moved into its corner. AddArc joins
        /// consecutive arcs with straight edges, and CloseFigure adds the left edge. With radius 12
        /// on 1152x780, the squares are 24x24 at x 0 or 1128 and y 0 or 756.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            int diameter = radius * 2;

            var arc = new Rectangle(bounds.X, bounds.Y, diameter, diameter);
            path.AddArc(arc, 180, 90);

            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);

            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            path.CloseFigure();
            return path;
        }
        


        /// <summary>
        /// Application.Exit raises FormClosing with CloseReason.ApplicationExitCall, so the cleanup
        /// in pForm_FormClosing still runs.
        /// </summary>
        private void CloseLauncher()
        {
            try
            {
                _loggingManager.LogInfo("Launcher is closing.");
                Application.Exit();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error occurred while closing the launcher.", ex);
            }
        }

        private void MinimizeLauncher()
        {
            // Use system tray manager to minimize
            _systemTrayManager.MinimizeToTray();
        }
        
        /// <summary>
        /// Handle and SendMessage must be used on the window's thread, so calls from other threads
        /// re-enter through Invoke. SendMessage with this message starts the system move loop and
        /// returns only when the mouse button is released.
        /// </summary>
        private void StartWindowDrag()
        {
            // Enable window dragging from anywhere in the window
            if (InvokeRequired)
            {
                Invoke(new Action(StartWindowDrag));
                return;
            }
            
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// Cleanup runs only for user closes and Application.Exit; other close reasons skip it. The
        /// tray icon is restored before the managers are disposed so the window is not left hidden.
        /// The single-instance handle is released in finally, so it is freed even if an earlier
        /// step throws.
        /// </summary>
        private void pForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.ApplicationExitCall)
            {
                try
                {
                    SaveLauncherSettings();
                    _isGameRunning = false;
                    _gameProcessManager.Dispose();
                    
                    // Restore from tray if minimized
                    if (_systemTrayManager.IsMinimizedToTray)
                    {
                        _systemTrayManager.RestoreFromTray();
                    }
                    
                    // Properly dispose managers to prevent memory leaks
                    _systemTrayManager?.Dispose();
                    _downloadManager?.Dispose();
                    _fileVerificationManager?.Dispose();
                    _uiManager?.Dispose();
                    _launcherSettingsManager = null;
                    
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    _loggingManager.LogError("Error during form closing cleanup", ex);
                }
                finally
                {
                    _singleInstanceManager?.Dispose();
                }
            }
        }

        /// <summary>
        /// A play request is blocked while a download runs. Otherwise it requires a branch config
        /// and an available server manifest. If the local manifest differs from the server's, a
        /// sync download starts and the method returns without launching, so play must be requested
        /// again afterwards. If they match, the game starts with the manifest's entrypoint and
        /// arguments.
        /// </summary>
        private async void Start_Click(object sender, EventArgs e)
        {
            try
            {
                if (_uiManager.IsDownloading() || _downloadManager?.IsDownloadInProgress == true)
                {
                    _uiManager.ShowWarning("complete_update_to_play", "action_blocked");
                    return;
                }

                _versionManager.EnsureLocalVersionJson();

                var branchConfig = _launcherSettingsManager.GetBranchConfig();
                if (branchConfig == null)
                {
                    _loggingManager.LogError("Cannot proceed: branch config not available from server");
                    _uiManager.UpdateStatus("error_loading_branch_config");
                    return;
                }

                // Set branch config in VersionManager before checking updates
                _versionManager.SetBranchConfig(branchConfig);

                // Both values come from one fetch. serverVersion is passed on to the download, and
                // manifestResult decides whether launching can proceed.
                var (serverVersion, manifestResult) = await _versionManager.FetchServerManifestAsync();
                if (manifestResult == null || !manifestResult.ManifestAvailable)
                {
                    _loggingManager.LogError(manifestResult?.FetchError ?? "Branch manifests not found on CDN. Publish from Branch Manager.");
                    _uiManager.UpdateStatus("error_branch_manifest_not_found");
                    return;
                }

                var localManifest = _versionManager.LoadLocalManifest();
                bool manifestNeedsSync = VersionManager.NeedsManifestSync(manifestResult?.Manifest, localManifest, false);

                if (manifestNeedsSync)
                {
                    // Path.Combine with an empty second part returns the base directory unchanged,
                    // so files sync into the launcher's own folder.
                    await _downloadManager.VerifyAndDownloadFilesAsync(
                        DownloadConfigManager.GetBranchVersionJsonUrl(branchConfig),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ""),
                        DownloadConfigManager.GetBaseDownloadUrl(branchConfig),
                        serverVersion,
                        branchConfig);
                    return;
                }

                var entrypoint = manifestResult.Manifest?.Entrypoint;
                var arguments = manifestResult.Manifest?.Arguments;
                // The branch config is used only when both the server IP and the port are
                // non-blank. Otherwise the values cached from the page's server config are used.
                var cfg = _launcherSettingsManager?.GetBranchConfig();
                if (cfg != null && !string.IsNullOrWhiteSpace(cfg.ServerIp) && !string.IsNullOrWhiteSpace(cfg.ServerPort))
                {
                    var ip = cfg.ServerIp;
                    var port = cfg.ServerPort;
                    _loggingManager.LogInfo($"Starting game with branch config - Branch: {cfg.BranchName}");
                    // The config file is written with the branch's server and BugTrap values
                    // before the process starts, so the game reads the current settings.
                    GameProcessManager.UpdateConfigFileStatic(ip, port, null, cfg.BugTrapIp, cfg.BugTrapPort, cfg.BugTrapFolder);
                    var success = await _gameProcessManager.StartGameProcess(ip, port, entrypoint, arguments, cfg.BugTrapIp, cfg.BugTrapPort, cfg.BugTrapFolder);
                    if (success && (_launcherSettingsManager?.MinimizeToTrayOnPlay ?? false))
                    {
                        MinimizeLauncher();
                    }
                }
                else
                {
                    _loggingManager.LogWarning("Branch config not available, using cached server config");
                    // The config file is rewritten only when cached values exist. The game is
                    // started in either case, with _serverIp and _serverPort possibly still null.
                    if (!string.IsNullOrEmpty(_serverIp) && !string.IsNullOrEmpty(_serverPort))
                    {
                        GameProcessManager.UpdateConfigFileStatic(_serverIp, _serverPort, null, null, null, null);
                    }
                    var success = await _gameProcessManager.StartGameProcess(_serverIp, _serverPort, entrypoint, arguments, null, null, null);
                    if (success && (_launcherSettingsManager?.MinimizeToTrayOnPlay ?? false))
                    {
                        MinimizeLauncher();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the launch path is logged with its stack trace. The user sees
                // only a generic error that points to launcher.log, which is LoggingManager's
                // default file.
                _loggingManager.LogError("Critical error during the Opening of NORBEZA Game.", ex);
                _uiManager.ShowError("An error occurred. Check launcher.log for details.", "Error");
            }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            
        }

        // Method to setup WebView2 communication
        private async void SetupWebView2Communication()
        {
            // Navigates webView21 to the LauncherUrl page with a URI built by LauncherAuthToken.
            // Only on success does UIManager receive the communication manager, and it receives it
            // before InitializeControls runs. On failure the method returns quietly, because
            // OnInitializationFailed already handles exiting.
            try
            {
                var initResult = await _webView2CommunicationManager.InitializeAsync(webView21,
                    LauncherAuthToken.BuildAuthenticatedUri(new Uri(System.Configuration.ConfigurationManager.AppSettings["LauncherUrl"] ?? "https://launcher.example", UriKind.Absolute), "LAUNCHER_AUTH_SECRET_PLACEHOLDER"));
                if (!initResult)
                {
                    // _webView2InitFailed is set by OnInitializationFailed (runtime errors, etc.)
                    return;
                }
                if (initResult)
                {
                    _uiManager.SetWebView2CommunicationManager(_webView2CommunicationManager);
                    _uiManager.InitializeControls();
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error setting up WebView2 communication: " + ex.Message);
            }
        }


        // Method to send initial version info to web launcher via WebView2
        public void SendInitialVersionInfo()
        {
            try
            {
                _webView2CommunicationManager?.SendInitialVersionInfo();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending version info: " + ex.Message);
            }
        }

        // Method to receive progress updates from adapter and send to WebView2
        public void SendProgressUpdateToWeb(int completeProgress, int currentProgress, string status = "")
        {
            try
            {
                // Thin forwarder for the page. Failures are logged with their message only, and
                // the caller never sees an exception.
                _webView2CommunicationManager?.SendProgressUpdate(completeProgress, currentProgress, status);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending progress update: " + ex.Message);
            }
        }



        private void SaveLauncherSettings()
        {
            try
            {
                _ = _launcherSettingsManager;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error saving launcher settings: " + ex.Message);
            }
        }
        
        /// <summary>
        /// This is async void so the event handler can start it without awaiting.
        /// ConfigureAwait(true) resumes on the captured context. On failure the error is logged and
        /// the UI and page are told on the UI thread.
        /// </summary>
        private async void BeginManifestDownloadAsync(string manifestUrl, string localPath, string branchServerUrl, string serverVersion, BranchConfig branchConfig)
        {
            try
            {
                await _downloadManager.VerifyAndDownloadFilesAsync(manifestUrl, localPath, branchServerUrl, serverVersion, branchConfig).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Manifest sync download failed", ex);
                if (InvokeRequired)
                    BeginInvoke(new Action(ShowManifestSyncDownloadFailed));
                else
                    ShowManifestSyncDownloadFailed();
            }
        }

        /// <summary>
        /// Shows the download_failed status key and tells the page that the download ended
        /// unsuccessfully, so it leaves its downloading state.
        /// </summary>
        private void ShowManifestSyncDownloadFailed()
        {
            _uiManager.UpdateStatus("download_failed");
            _webView2CommunicationManager?.SendDownloadComplete(false);
        }

        // Server configuration handler
        private void OnServerConfigReceived(object sender, ServerConfigEventArgs e)
        {
            try
            {
                // The values stay in memory only. They are read by Start_Click when the branch
                // config lacks an IP or port.
                _serverIp = e.Ip;
                _serverPort = e.Port;
                _serverBranch = e.Branch;
                _loggingManager.LogInfo($"Server configuration updated - Branch: {_serverBranch}, Status: {e.Status}");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling server configuration: " + ex.Message);
            }
        }
        /// <summary>
        /// Releases designer components and the WebView2 communication manager. Most other managers
        /// are disposed earlier, in pForm_FormClosing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            if (disposing)
            {
                // Clean up managers
                _webView2CommunicationManager?.Dispose();
            }

            base.Dispose(disposing);
        }
        
        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The only child control. It is docked to fill the form and hidden until the splash
        /// closes.
        /// </summary>
        private WebView2 webView21;
        
        /// <summary>
        /// Builds a borderless 1152x780 form that can be resized between 900x600 and 1200x900, with
        /// webView21 filling it. Pixels matching TransparencyKey are drawn transparent by Windows.
        /// The Shown and FormClosing events are connected to pForm_Shown and pForm_FormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            this.webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
            this.SuspendLayout();
            // 
            // webView21
            // 
            this.webView21.AllowExternalDrop = true;
            this.webView21.CreationProperties = null;
            this.webView21.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            this.webView21.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView21.Location = new System.Drawing.Point(0, 0);
            this.webView21.Name = "webView21";
            this.webView21.Size = new System.Drawing.Size(1152, 780);
            this.webView21.TabIndex = 38;
            this.webView21.Visible = false;
            this.webView21.ZoomFactor = 1D;
            // 
            // Main
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.Color.FromArgb(255, 152, 0);
            this.BackgroundImage = global::NorbeRen.Properties.Resources.launcher_mainbg;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(1152, 780);
            this.Controls.Add(this.webView21);
            this.DoubleBuffered = true;
            this.ForeColor = System.Drawing.Color.Transparent;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = global::NorbeRen.Properties.Resources.favicon;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(1200, 900);
            this.MinimumSize = new System.Drawing.Size(900, 600);
            this.Name = "Main";
            this.ShowIcon = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Game Launcher";
            this.TransparencyKey = System.Drawing.Color.FromArgb(0, 0, 40);
            this.Shown += new System.EventHandler(pForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(pForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

    }
}
