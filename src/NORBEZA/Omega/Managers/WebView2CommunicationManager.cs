/*
 * Bridges a WinForms WebView2 control that hosts the launcher's web UI with the launcher's
 * managers for settings, language, versions, downloads and the tray. InitializeAsync checks for
 * the runtime and creates a core environment; once a core exists, SetupWebView2Communication
 * subscribes to web messages and navigation, sets the user agent and page restrictions, and starts
 * a watcher on user/SystemEnv.txt, and only then is the initial URL navigated. Incoming web
 * messages are routed by substring matches on their action text to handlers that pull fields out
 * with regexes and then change settings, SystemEnv.txt or the branch config, or raise events for
 * the host form. Outgoing web messages are JSON strings built by hand and posted through
 * PostJsonToWeb, which moves each post onto the control's UI thread. The one-shot flags for
 * content-ready and initialization failure are shared between the initialization path and the
 * event handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Linq;
using NORBEZA.Omega.Config;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Manages WebView2 communication between the launcher application and the web interface.
    /// Handles message passing, file monitoring, and UI state synchronization.
    /// </summary>
    public class WebView2CommunicationManager
    {
        /// <summary>
        /// Read from DevMode each time it is accessed; SetupWebView2Communication copies it into a
        /// local once, so every dev or production choice in one setup pass agrees.
        /// </summary>
        private static bool IsDevMode => DevMode.IsEnabled;

        #region Fields

        private readonly LoggingManager _loggingManager;
        private readonly VersionManager _versionManager;
        private readonly LanguageManager _languageManager;
        private readonly LauncherSettingsManager _launcherSettingsManager;
        private readonly SystemTrayManager _systemTrayManager;
        private readonly DownloadManager _downloadManager;
        private readonly FileVerificationManager _fileVerificationManager;
        private readonly UIManager _uiManager;
        /// <summary>
        /// Stays null until InitializeAsync runs, so PostJsonToWeb, SendInitialVersionInfo and
        /// SendGameSettingsToWeb return without doing anything before then.
        /// </summary>
        private WebView2 _webView2;
        /// <summary>
        /// Set only at the end of a successful SetupWebView2Communication and cleared by Dispose;
        /// while true, further setup calls return early and so never attach the core event handlers
        /// a second time.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// One-shot latch for OnWebContentReady, set by RaiseWebContentReady; it is exposed as
        /// IsWebContentReady and is not cleared anywhere in this class.
        /// </summary>
        private bool _webContentReadyRaised;
        /// <summary>
        /// One-shot latch for OnInitializationFailed, so the several failure paths together raise
        /// that event at most once per instance; Dispose does not clear it.
        /// </summary>
        private bool _initializationFailedRaised;
        private FileSystemWatcher _fileWatcher;
        /// <summary>
        /// Starts at DateTime.MinValue so that the first SystemEnv.txt notification always passes
        /// the one-second debounce.
        /// </summary>
        private DateTime _lastFileChange = DateTime.MinValue;
        /// <summary>
        /// Raw JSON of the most recent web message, stored before dispatch, so when
        /// HandleStartGameRequest reads it the text is that same startGame message.
        /// </summary>
        private string _lastMessage = string.Empty;
        /// <summary>
        /// May be null, in which case StartInitialNavigationAsync sets up communication but never
        /// assigns a Source.
        /// </summary>
        private Uri _initialUrl;

        #endregion

        #region Events

        /// <summary>
        /// Event raised when the user requests to start the game/client
        /// </summary>
        public event EventHandler OnStartGameRequested;

        /// <summary>
        /// Event raised when server configuration is received from web page
        /// </summary>
        public event EventHandler<ServerConfigEventArgs> OnServerConfigReceived;

        /// <summary>
        /// Event raised when WebView2 communication is initialized
        /// </summary>
        public event EventHandler OnInitializationCompleted;

        /// <summary>
        /// Event raised when WebView2 communication initialization fails
        /// </summary>
        public event EventHandler OnInitializationFailed;

        /// <summary>
        /// Event raised when main content becomes available (web/offline/fallback) and is ready to show.
        /// </summary>
        public event EventHandler OnWebContentReady;

        /// <summary>
        /// Event raised when the user requests to close the launcher.
        /// </summary>
        public event EventHandler OnCloseRequested;

        /// <summary>
        /// Event raised when the user requests to minimize the launcher.
        /// </summary>
        public event EventHandler OnMinimizeRequested;

        /// <summary>
        /// Event raised when the user requests to drag the launcher window.
        /// </summary>
        public event EventHandler OnWindowDragRequested;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the WebView2CommunicationManager class
        /// </summary>
        public WebView2CommunicationManager(
            LoggingManager loggingManager, 
            VersionManager versionManager, 
            LanguageManager languageManager,
            LauncherSettingsManager launcherSettingsManager,
            SystemTrayManager systemTrayManager,
            DownloadManager downloadManager,
            FileVerificationManager fileVerificationManager,
            UIManager uiManager)
        {
            // Each dependency is required: the first null argument throws ArgumentNullException
            // and no instance is created.
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _versionManager = versionManager ?? throw new ArgumentNullException(nameof(versionManager));
            _languageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
            _launcherSettingsManager = launcherSettingsManager ?? throw new ArgumentNullException(nameof(launcherSettingsManager));
            _systemTrayManager = systemTrayManager ?? throw new ArgumentNullException(nameof(systemTrayManager));
            _downloadManager = downloadManager ?? throw new ArgumentNullException(nameof(downloadManager));
            _fileVerificationManager = fileVerificationManager ?? throw new ArgumentNullException(nameof(fileVerificationManager));
            _uiManager = uiManager ?? throw new ArgumentNullException(nameof(uiManager));
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets whether the WebView2 communication is initialized
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Gets whether the first content page (web, offline, or error fallback) has loaded successfully enough to show the UI.
        /// </summary>
        public bool IsWebContentReady => _webContentReadyRaised;

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes WebView2 communication
        /// </summary>
        /// <param name="webView2">WebView2 control</param>
        /// <param name="initialUrl">Initial URL to load</param>
        /// <returns>Task representing the async operation</returns>
        public async Task<bool> InitializeAsync(WebView2 webView2, Uri initialUrl)
        {
            // A null control throws to the caller instead of taking the return-false path, so
            // OnInitializationFailed is not raised for this case.
            if (webView2 == null)
                throw new ArgumentNullException(nameof(webView2));

            // Both are stored before any await so the completion handler and
            // StartInitialNavigationAsync find them when they run later.
            _webView2 = webView2;
            _initialUrl = initialUrl;

            try
            {
                // The runtime check runs first; when it reports false, nothing is subscribed, the
                // failure event is raised once and false is returned.
                if (!WebView2LoaderBootstrap.EnsureRuntimeInstalled(_languageManager.CurrentLanguage))
                {
                    _loggingManager.LogError("WebView2 Runtime is not installed.");
                    NotifyInitializationFailed();
                    return false;
                }

                // Subscribed before EnsureCoreWebView2Async is called so the completion event
                // cannot be missed; on success that handler is what starts setup and navigation.
                _webView2.CoreWebView2InitializationCompleted += OnWebView2InitializationCompleted;

                // When the control already has a core, no environment is created and no completion
                // event is awaited, so setup and navigation start directly here.
                if (_webView2.CoreWebView2 == null)
                {
                    // Explicit environment so draggable regions can be enabled via browser arguments
                    CoreWebView2EnvironmentOptions environmentOptions = new CoreWebView2EnvironmentOptions
                    {
                        AdditionalBrowserArguments = "--enable-features=msWebView2EnableDraggableRegions"
                    };
                    // A null browser folder makes WebView2 use the installed runtime; the user
                    // data folder comes from the bootstrap helper and the options carry the
                    // draggable-regions browser argument.
                    var environment = await CoreWebView2Environment.CreateAsync(null, WebView2LoaderBootstrap.GetUserDataFolder(), environmentOptions);
                    // On failure this await throws into the catch below while the completion
                    // handler also sees the failure; both paths call NotifyInitializationFailed.
                    await _webView2.EnsureCoreWebView2Async(environment);
                }
                else
                {
                    await StartInitialNavigationAsync();
                }
                // True only means the core is being brought up; the page is known to have loaded
                // when OnWebContentReady is raised later.
                return true;
            }
            catch (Exception ex)
            {
                // A missing runtime leads to a second EnsureRuntimeInstalled call whose result is
                // ignored; false is returned in either case.
                if (WebView2LoaderBootstrap.IsRuntimeMissingException(ex))
                {
                    _loggingManager.LogError("WebView2 Runtime is not installed.");
                    WebView2LoaderBootstrap.EnsureRuntimeInstalled(_languageManager.CurrentLanguage);
                }
                else
                {
                    _loggingManager.LogError("Error initializing WebView2 communication: " + ex.Message);
                }
                NotifyInitializationFailed();
                return false;
            }
        }

        /// <summary>
        /// Called from the runtime check, the catch in InitializeAsync and the completion handler.
        /// </summary>
        private void NotifyInitializationFailed()
        {
            // A failed EnsureCoreWebView2Async raises CoreWebView2InitializationCompleted and also
            // throws into InitializeAsync's catch: the failure is raised once.
            if (_initializationFailedRaised)
                return;

            _initializationFailedRaised = true;
            OnInitializationFailed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The handler is async void, so every exception is caught inside it; one escaping an async
        /// void method would be rethrown on the synchronization context instead of reaching a
        /// caller.
        /// </summary>
        private async void OnWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    await StartInitialNavigationAsync();
                    return;
                }

                // A missing runtime is treated like the check in InitializeAsync: the installer
                // prompt is shown again and the single failure event is raised.
                if (WebView2LoaderBootstrap.IsRuntimeMissingException(e.InitializationException))
                {
                    _loggingManager.LogError("WebView2 Runtime is not installed.");
                    WebView2LoaderBootstrap.EnsureRuntimeInstalled(_languageManager.CurrentLanguage);
                    NotifyInitializationFailed();
                    return;
                }

                // InitializationException can be null, hence the null-conditional access; the log
                // then ends with an empty message.
                _loggingManager.LogError("WebView2 initialization failed: " + e.InitializationException?.Message);
                NotifyInitializationFailed();
            }
            catch (Exception ex)
            {
                // Only exceptions from StartInitialNavigationAsync after a successful core start
                // end up here; they are logged and OnInitializationFailed is not raised.
                _loggingManager.LogError("Error in WebView2 initialization completion handler: " + ex.Message);
            }
        }

        /// <summary>
        /// Setup runs before Source is assigned so that the message and navigation handlers and the
        /// document-created script are in place for the first document; navigating first could miss
        /// the NavigationCompleted that raises OnWebContentReady.
        /// </summary>
        private async Task StartInitialNavigationAsync()
        {
            await SetupWebView2Communication();
            if (_initialUrl != null)
                _webView2.Source = _initialUrl;
        }

        /// <summary>
        /// Sets up WebView2 communication
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        private async Task SetupWebView2Communication()
        {
            try
            {
                // Without a core nothing can be wired; the method returns after logging and
                // _isInitialized stays false.
                if (_webView2?.CoreWebView2 == null)
                {
                    _loggingManager.LogError("WebView2 CoreWebView2 is null, cannot setup communication");
                    return;
                }

                // Guards against a second setup call adding duplicate WebMessageReceived and
                // NavigationCompleted handlers.
                if (_isInitialized)
                    return;

                // Setup WebView2 message handling
                _webView2.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

                // Setup navigation completed handling
                _webView2.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

                // Copied once so the settings, user agent and injected script in this pass all use
                // one value.
                bool isDevMode = IsDevMode;

                // Configure WebView2 to disable right-click context menu and developer tools if not in dev mode
                if (!isDevMode)
                {
                    // In production the browser's own context menu and developer tools are turned
                    // off through the core settings; the injected script below blocks the
                    // page-level shortcuts as well.
                    _webView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    _webView2.CoreWebView2.Settings.AreDevToolsEnabled = false;
                }

                // The whole user agent string is replaced, not extended; the page can only tell
                // dev from production by the exact string it receives.
                if (isDevMode)
                {
                    // Set a custom user agent that contains "Dev" to allow the web page to detect dev mode
                    _webView2.CoreWebView2.Settings.UserAgent = "NorbeRenLauncher-DevNorberen";
                }
                else
                {
                    // Set a custom user agent for production - web page will force production mode
                    _webView2.CoreWebView2.Settings.UserAgent = "NorbeRenLauncher";
                }

                // Add JavaScript to detect production mode (only in non-dev mode)
                if (!isDevMode)
                {
                    // AddScriptToExecuteOnDocumentCreatedAsync registers the script for every
                    // document created from now on, so reloads and later navigations get the
                    // production class and the blocked inputs too; the script is never added in
                    // dev mode.
                    await _webView2.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                        // Wait for DOM to be ready before adding classes
                        function addProductionModeClass() {
                            if (document.body) {
                                document.body.classList.add('production-mode');
                            } else {
                                // If body is not ready, wait for it
                                document.addEventListener('DOMContentLoaded', function() {
                                    if (document.body) {
                                        document.body.classList.add('production-mode');
                                    }
                                });
                            }
                        }
                        
                        // Call immediately and also on DOM ready
                        addProductionModeClass();
                        
                        // Disable right-click context menu
                        document.addEventListener('contextmenu', function(e) {
                            e.preventDefault();
                            return false;
                        });
                        
                        // Disable common developer tools keyboard shortcuts
                        document.addEventListener('keydown', function(e) {
                            // F12 - Developer Tools
                            if (e.keyCode === 123) {
                                e.preventDefault();
                                return false;
                            }
                            // Ctrl+Shift+I - Developer Tools
                            if (e.ctrlKey && e.shiftKey && e.keyCode === 73) {
                                e.preventDefault();
                                return false;
                            }
                            // Ctrl+Shift+J - Console
                            if (e.ctrlKey && e.shiftKey && e.keyCode === 74) {
                                e.preventDefault();
                                return false;
                            }
                            // Ctrl+U - View Source
                            if (e.ctrlKey && e.keyCode === 85) {
                                e.preventDefault();
                                return false;
                            }
                            // Ctrl+Shift+C - Element Inspector
                            if (e.ctrlKey && e.shiftKey && e.keyCode === 67) {
                                e.preventDefault();
                                return false;
                            }
                            // Ctrl+P - Print
                            if (e.ctrlKey && e.keyCode === 80) {
                                e.preventDefault();
                                return false;
                            }
                        });
                        
                        // Disable text selection
                        document.addEventListener('selectstart', function(e) {
                            e.preventDefault();
                            return false;
                        });
                        
                        // Disable drag and drop for images
                        document.addEventListener('dragstart', function(e) {
                            e.preventDefault();
                            return false;
                        });
                        
                        document.addEventListener('dragover', function(e) {
                            e.preventDefault();
                            return false;
                        });
                        
                        document.addEventListener('drop', function(e) {
                            e.preventDefault();
                            return false;
                        });
                        
                        // Disable image dragging specifically
                        document.addEventListener('DOMContentLoaded', function() {
                            var images = document.querySelectorAll('img');
                            images.forEach(function(img) {
                                img.draggable = false;
                                img.addEventListener('dragstart', function(e) {
                                    e.preventDefault();
                                    return false;
                                });
                            });
                        });
                    ");
                }

                // The flag is set and OnInitializationCompleted raised only after every
                // subscription and the script registration succeeded; handlers of that event run
                // before the file watcher exists.
                _isInitialized = true;
                OnInitializationCompleted?.Invoke(this, EventArgs.Empty);
                
                // Setup file watcher for SystemEnv.txt changes
                SetupFileWatcher();

                // Fire and forget - send version info and game settings shortly after setup
                _ = SendDeferredStartupDataAsync();
            }
            catch (Exception ex)
            {
                // An exception earlier in setup is only logged, which leaves _isInitialized false
                // and raises neither the completed nor the failed event.
                _loggingManager.LogError("Error setting up WebView2 communication: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends version info and game settings to the web page after a short delay
        /// </summary>
        private async Task SendDeferredStartupDataAsync()
        {
            // Waits 300 ms and then sends versionInfo and gameSettings; NavigationCompleted also
            // sends versionInfo, so the page can receive that message more than once.
            try
            {
                // The delay lets the initial navigation get under way before the first messages
                // are posted; PostJsonToWeb still drops them if the control handle does not exist
                // yet.
                await Task.Delay(300);
                SendInitialVersionInfo();
                SendGameSettingsToWeb();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending deferred startup data: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles navigation completion to ensure production mode class persists
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only the first navigation can raise OnWebContentReady, and it does so whether or not
            // the navigation succeeded.
            if (!_webContentReadyRaised)
            {
                // A success reveals the window right away.
                if (e.IsSuccess)
                {
                    RaiseWebContentReady();
                }
                else
                {
                    // Main page (index, offline bundle, or fallback) failed — still reveal the window so the user can retry.
                    _loggingManager.LogError(string.Format("Launcher page navigation failed: {0}", e.WebErrorStatus));
                    // A failed first navigation is logged with its WebErrorStatus and still raises
                    // the ready event, so the window is not left hidden.
                    RaiseWebContentReady();
                }
            }

            // Every successful navigation, not just the first, resends version info and reapplies
            // the saved mute state, so a reloaded page gets both again.
            if (e.IsSuccess)
            {
                // Send version info once the page has loaded
                SendInitialVersionInfo();

                // Apply saved audio muted state
                await ApplySavedAudioStateAsync();
            }
        }

        /// <summary>
        /// Ensures OnWebContentReady fires at most once per instance no matter how many navigations
        /// complete.
        /// </summary>
        private void RaiseWebContentReady()
        {
            if (_webContentReadyRaised)
                return;

            _webContentReadyRaised = true;
            OnWebContentReady?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Public method to manually trigger sending version info (useful for debugging)
        /// </summary>
        public void SendInitialVersionInfo()
        {
            // Nothing is sent until the control's window handle exists; the version message itself
            // is built and posted by SendVersionInfoMessageAsync without being awaited.
            try
            {
                if (_webView2 != null && _webView2.IsHandleCreated)
                {
                    // Fire and forget - don't block on async operation
                    _ = SendVersionInfoMessageAsync();
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending initial version info: " + ex.Message);
            }
        }

        #endregion

        #region File Monitoring

        /// <summary>
        /// Public method to manually notify about download completion (for backward compatibility with tests)
        /// </summary>
        public void SendDownloadComplete(bool success)
        {
            // bool.ToString gives "True" or "False", and ToLower turns it into a JSON literal:
            // false yields {"action":"downloadComplete","success":false}.
            try
            {
                // Send to web page
                string messageJson = "{\"action\":\"downloadComplete\",\"success\":" + success.ToString().ToLower() + "}";
                PostJsonToWeb(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending download complete: " + ex.Message);
            }
        }

        /// <summary>
        /// Notifies the web UI that a file download has started
        /// </summary>
        public void SendDownloadStarted()
        {
            try
            {
                // The payload is a constant, so it needs no escaping.
                PostJsonToWeb("{\"action\":\"downloadStarted\"}");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending download started: " + ex.Message);
            }
        }


        /// <summary>
        /// Public method to manually send game settings (useful for debugging)
        /// </summary>
        public void SendGameSettings()
        {
            // Has the same effect as the page's getGameSettings request: SystemEnv.txt is read and
            // a gameSettings message is posted.
            SendGameSettingsToWeb();
        }

        /// <summary>
        /// Manually triggers file change detection (useful for debugging)
        /// </summary>
        public void TriggerFileChangeDetection()
        {
            // Goes through the same debounce as real watcher events, so a call within one second
            // of the last handled change does nothing.
            _loggingManager.LogInfo("Manually triggering file change detection...");
            // The handler ignores both sender and event arguments and rebuilds the SystemEnv.txt
            // path itself, so the empty directory in these arguments has no effect.
            OnSystemEnvFileChanged(null, new FileSystemEventArgs(WatcherChangeTypes.Changed, "", "SystemEnv.txt"));
        }

        /// <summary>
        /// Sends progress update to web page
        /// </summary>
        public void SendProgressUpdate(int completeProgress, int currentProgress, string status)
        {
            // A null status becomes empty and is escaped; both progress numbers are inserted as
            // plain integers, so (40, 75, say "hi") produces
            // "completeProgress":40,"currentProgress":75,"status":"say \"hi\"".
            string safeStatus = EscapeJsonString(status ?? string.Empty);
            string json = $"{{\"action\":\"updateProgress\",\"completeProgress\":{completeProgress},\"currentProgress\":{currentProgress},\"status\":\"{safeStatus}\"}}";
            PostJsonToWeb(json);
        }

        /// <summary>
        /// Sends status update to web page
        /// </summary>
        public void SendStatusUpdate(string status)
        {
            // Same status handling as SendProgressUpdate, but only the status field is sent.
            string safeStatus = EscapeJsonString(status ?? string.Empty);
            string json = "{\"action\":\"statusUpdate\",\"status\":\"" + safeStatus + "\"}";
            PostJsonToWeb(json);
        }

        #endregion

        #region Language Management

        /// <summary>
        /// Sends language change confirmation to web page
        /// </summary>
        public void SendLanguageChangeConfirmation(string languageCode)
        {
            try
            {
                // The timestamp is local time formatted as HH:mm:ss, the same format every
                // language, error and state message here uses.
                string messageJson = $"{{\"action\":\"languageChanged\",\"language\":\"{languageCode}\",\"message\":\"Language changed to {languageCode}\",\"timestamp\":\"{DateTime.Now:HH:mm:ss}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending language change confirmation: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends language change error to web page
        /// </summary>
        public void SendLanguageChangeError(string errorMessage)
        {
            try
            {
                // EscapeJsonString turns a null error into an empty string, so the error field is
                // always a valid JSON string.
                string messageJson = $"{{\"action\":\"languageChangeError\",\"error\":\"{EscapeJsonString(errorMessage)}\",\"timestamp\":\"{DateTime.Now:HH:mm:ss}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending language change error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends language availability response to web page
        /// </summary>
        public void SendLanguageAvailabilityResponse(string languageCode, bool isAvailable, string message)
        {
            try
            {
                // isAvailable becomes a bare true or false, while the message text is escaped.
                string messageJson = $"{{\"action\":\"languageAvailabilityResponse\",\"isAvailable\":{isAvailable.ToString().ToLower()},\"language\":\"{languageCode}\",\"message\":\"{EscapeJsonString(message)}\",\"timestamp\":\"{DateTime.Now:HH:mm:ss}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending language availability response: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends server error message for download connection issues (including proxy not allowed)
        /// </summary>
        public void SendDownloadServerError(string errorMessage)
        {
            try
            {
                // The message text is escaped, so quotes and control characters in server error
                // texts keep the JSON valid.
                string messageJson = $"{{\"action\":\"downloadServerError\",\"message\":\"{EscapeJsonString(errorMessage)}\",\"timestamp\":\"{DateTime.Now:HH:mm:ss}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending download server error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends insufficient disk space notification to web UI
        /// </summary>
        public void SendInsufficientDiskSpace(string statusKey)
        {
            try
            {
                // The status is a key rather than display text, escaped like the other string
                // fields.
                string messageJson = $"{{\"action\":\"insufficientDiskSpace\",\"status\":\"{EscapeJsonString(statusKey)}\",\"timestamp\":\"{DateTime.Now:HH:mm:ss}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending insufficient disk space notification: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends NORBEZA not found error for game directory issues
        /// </summary>
        public void SendNORBEZANotFoundError(string errorMessage)
        {
            try
            {
                string messageJson = $"{{\"action\":\"norbezaNotFoundError\",\"message\":\"{errorMessage}\",\"timestamp\":\"{DateTime.Now:HH:mm:ss}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending NORBEZA not found error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends game state change to web UI
        /// </summary>
        public void SendGameStateChange(bool isGameRunning)
        {
            try
            {
                // Only a boolean and a timestamp go into the message, so nothing needs escaping.
                string messageJson = $"{{\"action\":\"gameStateChange\",\"isGameRunning\":{isGameRunning.ToString().ToLower()},\"timestamp\":\"{DateTime.Now:HH:mm:ss}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending game state change: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends warning notification to web UI
        /// </summary>
        public void SendWarning(string messageKey, string titleKey)
        {
            try
            {
                // Both keys are escaped separately before being inserted into the showWarning
                // payload.
                string messageJson = $"{{\"action\":\"showWarning\",\"messageKey\":\"{EscapeJsonString(messageKey)}\",\"titleKey\":\"{EscapeJsonString(titleKey)}\",\"timestamp\":\"{DateTime.Now:HH:mm:ss}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends message to web page
        /// </summary>
        private void SendMessage(string json)
        {
            // Every message builder here ends up in PostJsonToWeb through this single method.
            PostJsonToWeb(json);
        }

        /// <summary>
        /// Posts a JSON string to the web page. Serializes CoreWebView2.PostWebMessageAsJson on the WebView2 UI thread.
        /// </summary>
        private void PostJsonToWeb(string json)
        {
            // Nothing is queued: a message sent before InitializeAsync stores the control, or with
            // empty text, is dropped.
            if (_webView2 == null || string.IsNullOrEmpty(json))
                return;

            try
            {
                // Checked before InvokeRequired and BeginInvoke, because BeginInvoke throws on a
                // control without a handle; messages sent that early are dropped silently.
                if (!_webView2.IsHandleCreated)
                    return;

                // Callers on other threads, such as continuations after ConfigureAwait(false) and
                // file watcher callbacks, are queued with BeginInvoke and do not wait for the post
                // to happen.
                if (_webView2.InvokeRequired)
                {
                    _webView2.BeginInvoke(new MethodInvoker(delegate
                    {
                        try
                        {
                            // The core is read again inside the queued delegate because it runs
                            // later and may no longer be available by then.
                            var core = _webView2?.CoreWebView2;
                            if (core != null)
                                core.PostWebMessageAsJson(json);
                        }
                        catch (Exception ex)
                        {
                            _loggingManager.LogError("Error posting message to web (UI thread): " + ex.Message);
                        }
                    }));
                }
                else
                {
                    try
                    {
                        // On the UI thread the post happens at once, guarded the same way against
                        // a missing core.
                        var core = _webView2?.CoreWebView2;
                        if (core != null)
                            core.PostWebMessageAsJson(json);
                    }
                    catch (Exception ex)
                    {
                        _loggingManager.LogError("Error posting message to web (UI thread): " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when scheduling itself fails, for example when BeginInvoke throws
                // because the handle was destroyed between the check and the call.
                _loggingManager.LogError("Error scheduling message to web page: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles web messages from WebView2
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // WebMessageAsJson is the JSON text of what the page posted; a page that posts a
                // string instead of an object produces an escaped JSON string literal in which the
                // action patterns below never appear.
                string message = e.WebMessageAsJson;

                if (string.IsNullOrEmpty(message))
                {
                    _loggingManager.LogWarning("Received empty WebView2 message");
                    return;
                }

                // Stored before dispatch so HandleStartGameRequest can read the server fields out
                // of this same message.
                _lastMessage = message;

                // Routing is by plain substring: the action text must appear exactly with no
                // spaces around the colon, so {"action": "startGame"} matches no branch, and the
                // first matching branch in this order wins; unknown actions fall through without a
                // log entry.
                if (message.Contains("\"action\":\"changeLanguage\""))
                {
                    HandleLanguageChangeRequest(message);
                    return;
                }

                if (message.Contains("\"action\":\"checkLanguageAvailability\""))
                {
                    HandleLanguageAvailabilityCheckRequest(message);
                    return;
                }

                // Both the repair and verify actions lead to the same forced verification.
                if (message.Contains("\"action\":\"repairGameFiles\"") || message.Contains("\"action\":\"verifyGameFiles\""))
                {
                    HandleRepairGameFilesRequest();
                    return;
                }

                // Server details travel inside the startGame message and are read from
                // _lastMessage by the handler.
                if (message.Contains("\"action\":\"startGame\""))
                {
                    HandleStartGameRequest();
                    return;
                }

                if (message.Contains("\"action\":\"setMinimizeToTray\""))
                {
                    HandleMinimizeToTraySettingRequest(message);
                    return;
                }

                if (message.Contains("\"action\":\"setAudioMuted\""))
                {
                    HandleAudioMutedSettingRequest(message);
                    return;
                }

                if (message.Contains("\"action\":\"getAudioMuted\""))
                {
                    HandleGetAudioMutedRequest();
                    return;
                }

                if (message.Contains("\"action\":\"setVideoDisabled\""))
                {
                    HandleVideoDisabledSettingRequest(message);
                    return;
                }

                if (message.Contains("\"action\":\"getVideoDisabled\""))
                {
                    HandleGetVideoDisabledRequest();
                    return;
                }

                // Has the same effect as SendInitialVersionInfo but skips its handle check;
                // PostJsonToWeb still drops the result while no handle exists.
                if (message.Contains("\"action\":\"requestVersionInfo\""))
                {
                    HandleVersionInfoRequest();
                    return;
                }

                if (message.Contains("\"action\":\"openGameDirectory\""))
                {
                    HandleOpenGameDirectoryRequest();
                    return;
                }

                if (message.Contains("\"action\":\"getGameSettings\""))
                {
                    HandleGetGameSettingsRequest();
                    return;
                }

                if (message.Contains("\"action\":\"setWindowMode\""))
                {
                    HandleSetWindowModeRequest(message);
                    return;
                }

                if (message.Contains("\"action\":\"setResolution\""))
                {
                    HandleSetResolutionRequest(message);
                    return;
                }

                if (message.Contains("\"action\":\"getBranchConfig\""))
                {
                    HandleGetBranchConfigRequest();
                    return;
                }

                if (message.Contains("\"action\":\"setBranchConfig\""))
                {
                    HandleSetBranchConfigRequest(message);
                    return;
                }

                // Opens a modal file dialog on the control's thread; the outcome is reported back
                // as a branchConfigFileSelected message.
                if (message.Contains("\"action\":\"selectBranchConfigFile\""))
                {
                    HandleSelectBranchConfigFileRequest();
                    return;
                }

                if (message.Contains("\"action\":\"getCurrentLanguage\""))
                {
                    HandleGetCurrentLanguageRequest();
                    return;
                }

                if (message.Contains("\"action\":\"openExternalUrl\""))
                {
                    HandleOpenExternalUrlRequest(message);
                    return;
                }

                // Window controls
                if (message.Contains("\"action\":\"closeLauncher\""))
                {
                    // The window-control actions only raise events; closing, minimizing and
                    // dragging are done by whatever the host form attached.
                    HandleCloseLauncherRequest();
                    return;
                }

                if (message.Contains("\"action\":\"minimizeLauncher\""))
                {
                    HandleMinimizeLauncherRequest();
                    return;
                }

                if (message.Contains("\"action\":\"startWindowDrag\""))
                {
                    HandleStartWindowDragRequest();
                    return;
                }
            }
            catch (Exception ex)
            {
                // The stack trace is logged as a separate entry after the message.
                _loggingManager.LogError("Critical error handling WebView2 message: " + ex.Message);
                _loggingManager.LogError("Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Handles language change request from web UI
        /// </summary>
        private void HandleLanguageChangeRequest(string message)
        {
            try
            {
                // The value comes back with its JSON escapes decoded; when it is missing or empty
                // nothing is sent back, unlike a direct call to HandleLanguageChangeFromWeb, which
                // reports an error for an empty code.
                string languageCode = ExtractStringFromMessage(message, "language");
                if (!string.IsNullOrEmpty(languageCode))
                    HandleLanguageChangeFromWeb(languageCode);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling language change request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles language availability check request from web UI
        /// </summary>
        private void HandleLanguageAvailabilityCheckRequest(string message)
        {
            try
            {
                // A missing or empty language produces no availability response at all.
                string languageCode = ExtractStringFromMessage(message, "language");
                if (!string.IsNullOrEmpty(languageCode))
                    HandleLanguageAvailabilityCheck(languageCode);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling language availability check: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles repair game files request from web UI
        /// </summary>
        private void HandleRepairGameFilesRequest()
        {
            // Fire and forget - the method internally handles task completion and error logging
            _ = RepairGameFilesFromWebAsync();
        }

        /// <summary>
        /// Handles start game request from web UI
        /// </summary>
        private void HandleStartGameRequest()
        {
            // The repair task is started without being awaited; RepairGameFilesFromWebAsync
            // catches and logs its own exceptions and reports them as a status.
            try
            {
                // While a download is running, starting is blocked with a UIManager warning and
                // neither event is raised.
                if (_downloadManager != null && _downloadManager.IsDownloadInProgress)
                {
                    _uiManager?.ShowWarning("complete_update_to_play", "action_blocked");
                    return;
                }

                // Only JSON string values match: "port":"1234" yields 1234, while a numeric
                // "port":1234 yields null, which leads to the error branch.
                string serverIp = ExtractStringFromMessage(_lastMessage, "ip");
                string serverPort = ExtractStringFromMessage(_lastMessage, "port");
                string serverStatus = ExtractStringFromMessage(_lastMessage, "status");
                string branch = ExtractStringFromMessage(_lastMessage, "branch");
                
                if (!string.IsNullOrEmpty(serverIp) && !string.IsNullOrEmpty(serverPort))
                {
                    // A missing status or branch is replaced with "unknown" or "production"; the
                    // config event is raised before OnStartGameRequested so the host has the
                    // server data when the start request arrives.
                    OnServerConfigReceived?.Invoke(this, new ServerConfigEventArgs(serverIp, serverPort, serverStatus ?? "unknown", branch ?? "production"));
                }
                else
                {
                    _loggingManager.LogError("No server configuration found in startGame message - cannot proceed");
                    // The throw is caught by this method's own catch, so the failure is logged
                    // twice and OnStartGameRequested is not raised.
                    throw new InvalidOperationException("Server configuration is required but not provided");
                }

                OnStartGameRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling start game request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles close launcher request from web UI
        /// </summary>
        private void HandleCloseLauncherRequest()
        {
            try
            {
                // Whatever the subscribed close handler throws is caught and logged here instead
                // of reaching the message router.
                OnCloseRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling close launcher request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles minimize launcher request from web UI
        /// </summary>
        private void HandleMinimizeLauncherRequest()
        {
            try
            {
                OnMinimizeRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling minimize launcher request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles window drag request from web UI
        /// </summary>
        private void HandleStartWindowDragRequest()
        {
            try
            {
                OnWindowDragRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling window drag request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles minimize to tray setting request from web UI
        /// </summary>
        private void HandleMinimizeToTraySettingRequest(string message)
        {
            try
            {
                // A missing, quoted or capitalised value reads as false, which turns the setting
                // off.
                bool enabled = ExtractBooleanFromMessage(message, "enabled");
                HandleMinimizeToTraySetting(enabled);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling minimize to tray setting: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles version info request from web UI
        /// </summary>
        private void HandleVersionInfoRequest()
        {
            try
            {
                // Fire and forget - don't block on async operation
                _ = SendVersionInfoMessageAsync();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling version info request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles open game directory request from web UI
        /// </summary>
        private void HandleOpenGameDirectoryRequest()
        {
            try
            {
                OpenGameDirectory();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling open game directory request: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a system-default http/https URL from the embedded UI.
        /// </summary>
        private void HandleOpenExternalUrlRequest(string message)
        {
            try
            {
                // The decoded url string is checked before anything is started.
                string url = ExtractStringFromMessage(message, "url");
                if (string.IsNullOrWhiteSpace(url))
                {
                    _loggingManager.LogWarning("openExternalUrl: missing url");
                    return;
                }

                // Only absolute http and https URIs pass; a relative path, a file URI or any other
                // scheme is logged and ignored.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsed) ||
                    (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
                {
                    _loggingManager.LogWarning("openExternalUrl: rejected URL: " + url);
                    return;
                }

                // Mono's shell execute of a URL does not reach xdg-open, so it is named there.
                Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") : new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error opening external URL: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends version info message to web UI (async version for internal use)
        /// </summary>
        private async Task SendVersionInfoMessageAsync()
        {
            string versionDate;
            // The version date returned through the out parameter is not part of the message.
            string localVersion = _versionManager.GetLocalVersion(out versionDate);
            // The server version starts equal to the local one, so the UI shows the local version
            // whenever the fetch fails or the manifest is unavailable or blank.
            string serverVersion = localVersion;
            
            // Fetch server version for the UI display
            try
            {
                // After ConfigureAwait(false) the rest of the method may run on a pool thread,
                // which is why the final post goes through PostJsonToWeb's marshalling.
                var serverData = await _versionManager.FetchServerManifestAsync().ConfigureAwait(false);
                if (serverData.Manifest != null && serverData.Manifest.ManifestAvailable && !string.IsNullOrWhiteSpace(serverData.Version))
                {
                    serverVersion = serverData.Version;
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogWarning("Could not fetch server version for UI: " + ex.Message);
            }

            // The literal "Launcher Ver: " prefix is stripped, leaving only the version text for
            // the page.
            string launcherVersion = _versionManager.GetApplicationVersion().Replace("Launcher Ver: ", "");
            string currentLanguage = _languageManager.CurrentLanguage;
            // The ?? false fallbacks give fixed defaults for each setting when the related manager
            // reference is null.
            bool minimizeToTray = _launcherSettingsManager?.MinimizeToTrayOnPlay ?? false;
            bool audioMuted = _launcherSettingsManager?.AudioMuted ?? false;
            bool videoDisabled = _launcherSettingsManager?.VideoDisabled ?? false;
            bool isGameRunning = _uiManager?.IsGameRunning() ?? false;

            // String fields are escaped and booleans written as bare lowercase literals, giving
            // one flat versionInfo object.
            string messageJson = "{\"action\":\"versionInfo\",\"localVersion\":\"" + EscapeJsonString(localVersion) +
                "\",\"currentVersion\":\"" + EscapeJsonString(serverVersion) +
                "\",\"launcherVersion\":\"" + EscapeJsonString(launcherVersion) +
                "\",\"currentLanguage\":\"" + EscapeJsonString(currentLanguage) +
                "\",\"minimizeToTray\":" + minimizeToTray.ToString().ToLower() +
                ",\"audioMuted\":" + audioMuted.ToString().ToLower() +
                ",\"videoDisabled\":" + videoDisabled.ToString().ToLower() +
                ",\"isGameRunning\":" + isGameRunning.ToString().ToLower() + "}";
            SendMessage(messageJson);
        }

        /// <summary>
        /// Extracts boolean value from JSON message
        /// </summary>
        private bool ExtractBooleanFromMessage(string message, string key)
        {
            // The regex is case-sensitive and expects a bare literal: "muted":true yields true,
            // while "muted":"true" or "muted":True yields false, as does a missing key.
            if (string.IsNullOrEmpty(message))
                return false;

            string pattern = "\"" + key + "\"\\s*:\\s*(true|false)";
            Match match = Regex.Match(message, pattern);
            return match.Success && match.Groups[1].Value.ToLower() == "true";
        }

        /// <summary>
        /// Extracts integer value from JSON message
        /// </summary>
        private int ExtractIntFromMessage(string message, string key, int defaultValue = 0)
        {
            if (string.IsNullOrEmpty(message))
                return defaultValue;

            // Only unsigned digit runs match, so "windowMode":-1 yields the default, and a value
            // too large for int fails TryParse and also yields the default.
            string pattern = "\"" + key + "\"\\s*:\\s*(\\d+)";
            Match match = Regex.Match(message, pattern);
            int result;
            return match.Success && int.TryParse(match.Groups[1].Value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Extracts string value from JSON message, with its JSON escapes decoded
        /// </summary>
        private string ExtractStringFromMessage(string message, string key)
        {
            if (string.IsNullOrEmpty(message))
                return null;

            // The group captures a whole JSON string literal, quotes included, allowing escaped
            // characters inside; the serializer then decodes it, so "status":"say \"hi\"" returns
            // say "hi". The first occurrence of the key anywhere in the message is used, and
            // non-string values return null.
            string pattern = "\"" + key + "\"\\s*:\\s*(\"(?:[^\"\\\\]|\\\\.)*\")";
            Match match = Regex.Match(message, pattern);
            return match.Success ? new JavaScriptSerializer().Deserialize<string>(match.Groups[1].Value) : null;
        }

        #endregion

        #region Language Operations

        /// <summary>
        /// Handles language change request from web UI
        /// </summary>
        public void HandleLanguageChangeFromWeb(string languageCode)
        {
            // Empty codes, unsupported codes and a failed write all end in a languageChangeError
            // message; only a successful change sends the confirmation.
            try
            {
                if (string.IsNullOrEmpty(languageCode))
                {
                    SendLanguageChangeError("No language code provided");
                    return;
                }

                // Change language only; update and download are started when user clicks update/verify
                ChangeLanguageOnly(languageCode);
                
                SendLanguageChangeConfirmation(languageCode);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling language change: " + ex.Message);
                SendLanguageChangeError(ex.Message);
            }
        }

        /// <summary>
        /// Changes language only (without updating or re-verifying files)
        /// </summary>
        private void ChangeLanguageOnly(string languageCode)
        {
            // The two checks give distinct error texts, which reach the page through
            // SendLanguageChangeError.
            if (!_languageManager.IsLanguageSupported(languageCode))
                throw new InvalidOperationException("Language '" + languageCode + "' is not supported.");

            if (!_languageManager.SetLanguage(languageCode))
                throw new InvalidOperationException("Failed to update LANGUAGE in SystemEnv.txt.");
        }

        /// <summary>
        /// Resets the local version to trigger a file update
        /// </summary>
        private void UpdateVersionToTriggerUpdate()
        {
            try
            {
                _versionManager?.UpdateLocalVersion("0.0");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error updating version: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets branch config and server version for updates
        /// </summary>
        private async Task<Tuple<BranchConfig, string>> GetBranchConfigAndServerVersionAsync()
        {
            // A null config returns (null, null), which RepairGameFilesFromWebAsync treats as a
            // reason to stop.
            BranchConfig branchConfig = _launcherSettingsManager?.GetBranchConfig();
            if (branchConfig == null)
            {
                _loggingManager.LogError("Branch config not available from server");
                return new Tuple<BranchConfig, string>(null, null);
            }

            // The branch is handed to VersionManager before the manifest fetch, so the fetch runs
            // with this branch already set.
            _versionManager?.SetBranchConfig(branchConfig);

            var (serverVersion, branchManifest) = await _versionManager.FetchServerManifestAsync().ConfigureAwait(false);

            // Without a usable manifest the local version is returned as the second item, and the
            // manifest's FetchError is logged when there is one.
            if (branchManifest == null || !branchManifest.ManifestAvailable)
            {
                _loggingManager.LogWarning(
                    branchManifest?.FetchError ?? "Branch manifests not found on CDN for branch " + branchConfig.BranchId);
                string localVer = _versionManager.GetLocalVersion(out _);
                return new Tuple<BranchConfig, string>(branchConfig, localVer);
            }

            // A blank server version from an available manifest becomes the string "0.000".
            if (string.IsNullOrWhiteSpace(serverVersion))
                serverVersion = "0.000";

            return new Tuple<BranchConfig, string>(branchConfig, serverVersion);
        }

        /// <summary>
        /// Updates configOptions.xml and WorldInfo.xml with branch config values
        /// </summary>
        private void UpdateConfigFileWithBranchConfig(BranchConfig branchConfig)
        {
            // Nothing is written, and nothing is logged, unless both server IP and port are
            // present.
            if (branchConfig != null && !string.IsNullOrWhiteSpace(branchConfig.ServerIp) && !string.IsNullOrWhiteSpace(branchConfig.ServerPort))
            {
                // The null login path argument makes the static updater use its default Login
                // path.
                GameProcessManager.UpdateConfigFileStatic(
                    branchConfig.ServerIp, 
                    branchConfig.ServerPort, 
                    null, // Use default Login path
                    branchConfig.BugTrapIp,
                    branchConfig.BugTrapPort,
                    branchConfig.BugTrapFolder);
                _loggingManager.LogInfo("Updated configOptions.xml with branch config server and BugTrap settings");
            }
        }

        /// <summary>
        /// Ensures SystemEnv.txt exists, creates it if missing
        /// </summary>
        private void EnsureSystemEnvFileExists(string filePath)
        {
            try
            {
                // Only a missing file is created; an existing file is never altered here, even if
                // it lacks one of these keys.
                if (!File.Exists(filePath))
                {
                    // Create directory if it doesn't exist
                    string directory = Path.GetDirectoryName(filePath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // Create file with default values
                    List<string> defaultLines = new List<string>
                    {
                        "LANGUAGE = 0;",
                        "WINDOW_MODE = 0;",
                        "VIDEO_WIDTH = 1920;",
                        "VIDEO_HEIGHT = 1080;"
                    };

                    // Failures here are only logged, so callers check File.Exists again or let the
                    // later read throw.
                    File.WriteAllLines(filePath, defaultLines);
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error creating SystemEnv.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Escapes JSON string to prevent injection attacks
        /// </summary>
        private string EscapeJsonString(string jsonString)
        {
            // Null and empty both return an empty string, never null.
            if (string.IsNullOrEmpty(jsonString))
                return string.Empty;

            string escaped = jsonString
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r");
            // Tabs and the other control characters may not stand raw in a JSON string either.
            return Regex.Replace(escaped, "[\\u0000-\\u001f]", match => "\\u" + ((int)match.Value[0]).ToString("x4"));
        }

        /// <summary>
        /// Builds branch config response message (escapes branch name and JSON content)
        /// </summary>
        private string BuildBranchConfigResponseMessage(BranchConfig branchConfig, string jsonContent)
        {
            // A null config yields "branchConfig":null and the content argument is ignored.
            if (branchConfig == null)
            {
                return "{\"action\":\"branchConfigResponse\",\"branchConfig\":null}";
            }

            // The content is embedded as an escaped string, not as a nested object, so the page
            // has to parse jsonContent itself.
            string escapedContent = EscapeJsonString(jsonContent);
            string escapedBranchName = EscapeJsonString(branchConfig.BranchName ?? "");
            string escapedBranchId = EscapeJsonString(branchConfig.BranchId ?? "");

            return $"{{\"action\":\"branchConfigResponse\",\"branchConfig\":{{" +
                $"\"BranchId\":\"{escapedBranchId}\",\"BranchName\":\"{escapedBranchName}\"}}," +
                $"\"jsonContent\":\"{escapedContent}\"}}";
        }

        /// <summary>
        /// Builds branch config file selected message (escapes branch name and JSON content)
        /// </summary>
        private string BuildBranchConfigFileSelectedMessage(BranchConfig branchConfig, string jsonContent, bool success, string error = null)
        {
            // Failure is checked before the config, so an error message always wins and a null
            // error becomes "Unknown error".
            if (!success)
            {
                string escapedError = EscapeJsonString(error ?? "Unknown error");
                return $"{{\"action\":\"branchConfigFileSelected\",\"success\":false,\"error\":\"{escapedError}\"}}";
            }

            // Reached only when success is true but no config was given.
            if (branchConfig == null)
            {
                return "{\"action\":\"branchConfigFileSelected\",\"success\":false,\"error\":\"Branch config is null\"}";
            }

            // Same layout as the branchConfigResponse message, with success set to true.
            string escapedContent = EscapeJsonString(jsonContent);
            string escapedBranchName = EscapeJsonString(branchConfig.BranchName ?? "");
            string escapedBranchId = EscapeJsonString(branchConfig.BranchId ?? "");

            return $"{{\"action\":\"branchConfigFileSelected\",\"success\":true,\"branchConfig\":{{" +
                $"\"BranchId\":\"{escapedBranchId}\",\"BranchName\":\"{escapedBranchName}\"}}," +
                $"\"jsonContent\":\"{escapedContent}\"}}";
        }

        /// <summary>
        /// Triggers file verification/download process
        /// </summary>
        private async Task TriggerFileVerificationAsync(BranchConfig branchConfig, string serverVersion, bool forceVerify = false)
        {
            // Use AppDomain.CurrentDomain.BaseDirectory as the game directory
            string directoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "");
            
            // The game directory is the application base directory unchanged, since combining it
            // with an empty string adds nothing; both the version URL and the download base URL
            // are derived from the branch config.
            await _downloadManager.VerifyAndDownloadFilesAsync(
                DownloadConfigManager.GetBranchVersionJsonUrl(branchConfig),
                directoryPath,
                DownloadConfigManager.GetBaseDownloadUrl(branchConfig),
                serverVersion,
                branchConfig,
                forceVerify,
                false
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks if checksum file exists on server
        /// </summary>
        private bool CheckIfChecksumExists(string url)
        {
            try
            {
                using (var webClient = new System.Net.WebClient())
                {
                    using (var stream = webClient.OpenRead(url))
                    {
                        return true; // File exists
                    }
                }
            }
            catch
            {
                return false; // File doesn't exist or not accessible
            }
        }

        /// <summary>
        /// Handles language availability check from web UI
        /// </summary>
        public void HandleLanguageAvailabilityCheck(string languageCode)
        {
            try
            {
                // The null or empty code is echoed back with isAvailable false.
                if (string.IsNullOrEmpty(languageCode))
                {
                    SendLanguageAvailabilityResponse(languageCode, false, "No language code provided");
                    return;
                }

                bool isAvailable = _languageManager.IsLanguageSupported(languageCode);
                SendLanguageAvailabilityResponse(languageCode, isAvailable, isAvailable ? "Language is supported" : "Language is not supported");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error checking language availability: " + ex.Message);
                // The catch sends an empty language code because the exception may have come from
                // anywhere in the check.
                SendLanguageAvailabilityResponse("", false, "Error checking availability: " + ex.Message);
            }
        }

        #endregion

        #region Settings Management

        /// <summary>
        /// Handles minimize to tray setting from web UI
        /// </summary>
        public void HandleMinimizeToTraySetting(bool enabled)
        {
            try
            {
                // Save setting to LauncherSettingsManager
                if (_launcherSettingsManager != null)
                {
                    // The value is both saved in the launcher settings and applied to the tray
                    // manager, so it takes effect without a restart.
                    _launcherSettingsManager.MinimizeToTrayOnPlay = enabled;
                }
                
                // Update system tray manager setting
                if (_systemTrayManager != null)
                {
                    _systemTrayManager.AutoMinimizeOnPlay = enabled;
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling minimize to tray setting: " + ex.Message);
            }
        }

        /// <summary>
        /// Verifies on-disk MD5s against the server manifest; repairs only mismatches.
        /// </summary>
        public async Task RepairGameFilesFromWebAsync()
        {
            try
            {
                // The verifying_files status is shown before the branch config and manifest are
                // fetched.
                _loggingManager.LogInfo("Repair: verifying on-disk MD5 against server manifest, then downloading mismatched files.");
                _uiManager.UpdateStatus("verifying_files");

                // Get branch config and server version
                var configResult = await GetBranchConfigAndServerVersionAsync().ConfigureAwait(false);
                BranchConfig branchConfig = configResult.Item1;
                string serverVersion = configResult.Item2;

                // Without a branch config, the error status key is set and no files are touched.
                if (branchConfig == null)
                {
                    _loggingManager.LogError("Cannot proceed with repair: branch config not available from server");
                    _uiManager.UpdateStatus("error_loading_branch_config");
                    return;
                }

                // A null or empty version is defaulted to "0.000" here as well.
                if (string.IsNullOrEmpty(serverVersion))
                    serverVersion = "0.000";

                // Update configOptions.xml and WorldInfo.xml with branch config values
                UpdateConfigFileWithBranchConfig(branchConfig);

                // Ensure local version.json exists before comparing with server
                _versionManager.EnsureLocalVersionJson();

                // Start verification/download process
                await TriggerFileVerificationAsync(branchConfig, serverVersion, forceVerify: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception object is passed to the logger along with the message, and the
                // page gets an error status key.
                _loggingManager.LogError("Error during repair: " + ex.Message, ex);
                _uiManager.UpdateStatus("error_during_file_verification");
            }
        }

        /// <summary>
        /// Opens the local NORBEZA game directory (where NORBEZA is installed) in Windows Explorer
        /// </summary>
        private void OpenGameDirectory()
        {
            // The base directory is the same one used as the verification target.
            try
            {
                // The game folder is the application base directory
                string gameDirectory = AppDomain.CurrentDomain.BaseDirectory;
                
                // Open the folder in Windows Explorer
                Process.Start("explorer.exe", gameDirectory);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error opening game directory: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles get game settings request from web UI
        /// </summary>
        private void HandleGetGameSettingsRequest()
        {
            try
            {
                SendGameSettingsToWeb();
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling get game settings request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles set window mode request from web UI
        /// </summary>
        private void HandleSetWindowModeRequest(string message)
        {
            try
            {
                // A missing or negative value becomes 0, and SetWindowMode clamps anything above
                // 2, so 5 is stored as 2.
                int windowMode = ExtractIntFromMessage(message, "windowMode", 0);
                SetWindowMode(windowMode);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling set window mode request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles set resolution request from web UI
        /// </summary>
        private void HandleSetResolutionRequest(string message)
        {
            try
            {
                // Resolutions arrive as a "WIDTHxHEIGHT" string and are checked by SetResolution.
                string resolution = ExtractStringFromMessage(message, "resolution");
                if (!string.IsNullOrEmpty(resolution))
                {
                    SetResolution(resolution);
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling set resolution request: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends game settings to web UI
        /// </summary>
        private void SendGameSettingsToWeb()
        {
            try
            {
                // Without a handle nothing is read or sent, so the file is not touched before the
                // page can receive the result.
                if (_webView2 == null || !_webView2.IsHandleCreated)
                    return;

                // Item1 is the window mode, Item2 the current resolution and Item3 the list
                // offered to the page.
                var settings = GetGameSettings();
                // Each resolution is quoted and joined, for example ["1280x720","1920x1080"].
                string currentResolutions = string.Join(",", settings.Item3.Select(r => "\"" + r + "\""));
                string messageJson = $"{{\"action\":\"gameSettings\",\"windowMode\":{settings.Item1},\"resolution\":\"{settings.Item2}\",\"availableResolutions\":[{currentResolutions}]}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error sending game settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets current game settings from SystemEnv.txt
        /// </summary>
        private Tuple<int, string, List<string>> GetGameSettings()
        {
            try
            {
                // The same base/user/SystemEnv.txt path is rebuilt the same way in each method
                // here that uses the file.
                string systemEnvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user", "SystemEnv.txt");
                
                // Ensure SystemEnv.txt exists before trying to read it
                EnsureSystemEnvFileExists(systemEnvPath);
                
                // These defaults are returned when the file is missing or the keys cannot be
                // found.
                int windowMode = 0; // Default to fullscreen (WINDOW_MODE = 0)
                string currentResolution = "1920x1080"; // Default resolution

                // Checked again because EnsureSystemEnvFileExists only logs when it fails to
                // create the file.
                if (File.Exists(systemEnvPath))
                {
                    string[] lines = File.ReadAllLines(systemEnvPath);
                    
                    // Parse WINDOW_MODE (0=fullscreen, 1=windowed, 2=borderless fullscreen)
                    string windowLine = lines.FirstOrDefault(line => line.Trim().StartsWith("WINDOW_MODE"));
                    // The first line that starts with WINDOW_MODE after trimming is used; any
                    // later duplicates are ignored.
                    if (windowLine != null)
                    {
                        windowMode = ParseWindowModeFromConfigLine(windowLine);
                    }
                    
                    // Parse resolution (VIDEO_WIDTH and VIDEO_HEIGHT separately)
                    int width = 1920;
                    int height = 1080;
                    bool foundWidth = false;
                    bool foundHeight = false;
                    
                    // The patterns are not anchored, so a key matches anywhere in a line; the loop
                    // stops once both have been seen, and a value too large for int.Parse throws
                    // into the outer catch, which returns the fallback tuple.
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var widthMatch = Regex.Match(lines[i], @"VIDEO_WIDTH\s*=\s*(\d+)");
                        var heightMatch = Regex.Match(lines[i], @"VIDEO_HEIGHT\s*=\s*(\d+)");
                        
                        if (widthMatch.Success)
                        {
                            width = int.Parse(widthMatch.Groups[1].Value);
                            foundWidth = true;
                        }
                        if (heightMatch.Success)
                        {
                            height = int.Parse(heightMatch.Groups[1].Value);
                            foundHeight = true;
                        }
                        
                        // If we found both, break early
                        if (foundWidth && foundHeight)
                            break;
                    }
                    
                    // Both keys are required: a file holding only VIDEO_WIDTH = 1280; keeps the
                    // whole default 1920x1080.
                    if (foundWidth && foundHeight)
                    {
                        currentResolution = $"{width}x{height}";
                    }
                }

                // Get available resolutions (commonly supported 16:9 resolutions)
                List<string> availableResolutions = GetAvailableResolutions();
                
                // Ensure current resolution is in the list (add if it's a custom/legacy resolution)
                if (!availableResolutions.Contains(currentResolution))
                {
                    // Validate the resolution before adding it
                    var parts = currentResolution.Split('x');
                    int width, height;
                    // A resolution outside the list is kept only if it is at least 800x600 and
                    // fits the primary screen; for example 1600x1200 on a 1920x1080 screen fails
                    // on height and is replaced with "1920x1080".
                    if (parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height))
                    {
                        // Only add if it's a reasonable resolution (not exceeding screen but not too small)
                        int screenWidth = Screen.PrimaryScreen.Bounds.Width;
                        int screenHeight = Screen.PrimaryScreen.Bounds.Height;
                        
                        if (width >= 800 && height >= 600 && width <= screenWidth && height <= screenHeight)
                        {
                            // Add the resolution if it's valid
                            availableResolutions.Add(currentResolution);
                            // Sort again after adding to maintain order
                            availableResolutions.Sort((a, b) =>
                            {
                                // After a custom entry is added the list is sorted by width only;
                                // List.Sort is not stable, so entries of equal width such as
                                // 1280x720 and 1280x800 may come out in either order.
                                var partsA = a.Split('x');
                                var partsB = b.Split('x');
                                int widthA, widthB;
                                if (partsA.Length == 2 && partsB.Length == 2 && 
                                    int.TryParse(partsA[0], out widthA) && 
                                    int.TryParse(partsB[0], out widthB))
                                {
                                    return widthA.CompareTo(widthB);
                                }
                                return a.CompareTo(b);
                            });
                        }
                        else
                        {
                            // Invalid resolution - use default
                            currentResolution = "1920x1080";
                        }
                    }
                    else
                    {
                        // Can't parse resolution - use default
                        currentResolution = "1920x1080";
                    }
                }

                // The list returned here may include the custom resolution added above.
                return new Tuple<int, string, List<string>>(windowMode, currentResolution, availableResolutions);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error getting game settings: " + ex.Message);
                // Any failure yields fullscreen, 1920x1080 and a one-entry list.
                return new Tuple<int, string, List<string>>(0, "1920x1080", new List<string> { "1920x1080" });
            }
        }

        /// <summary>
        /// Gets available resolutions based on system capabilities
        /// </summary>
        private List<string> GetAvailableResolutions()
        {
            try
            {
                // Get primary display resolution
                int screenWidth = Screen.PrimaryScreen.Bounds.Width;
                // Only the primary screen's bounds are used, regardless of which monitor the game
                // runs on.
                int screenHeight = Screen.PrimaryScreen.Bounds.Height;

                // Common 16:9 resolutions that are supported
                var commonResolutions = new List<string>
                {
                    "1024x768",   // 4:3 (legacy support)
                    "1280x720",   // 720p
                    "1280x800",   // 16:10
                    "1366x768",   // 16:9
                    "1440x900",   // 16:10
                    "1600x900",   // 16:9
                    "1680x1050",  // 16:10
                    "1920x1080",  // 1080p
                    "2560x1440",  // 1440p
                    "3840x2160"   // 4K
                };

                // Filter based on actual screen capabilities
                var availableResolutions = commonResolutions
                    .Where(res =>
                    {
                        // An entry is kept only if both sides fit; on a 1366x768 screen that
                        // leaves 1024x768, 1280x720 and 1366x768, since 1280x800 is too tall.
                        var parts = res.Split('x');
                        int width = int.Parse(parts[0]);
                        int height = int.Parse(parts[1]);
                        return width <= screenWidth && height <= screenHeight;
                    })
                    .ToList();

                return availableResolutions;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error getting available resolutions: " + ex.Message);
                // If the screen cannot be queried, the page is offered only 1920x1080.
                return new List<string> { "1920x1080" }; // Fallback
            }
        }

        /// <summary>
        /// Parses WINDOW_MODE from a SystemEnv.txt line into 0=fullscreen, 1=windowed, 2=borderless fullscreen.
        /// </summary>
        private static int ParseWindowModeFromConfigLine(string line)
        {
            // A blank line means fullscreen.
            if (string.IsNullOrWhiteSpace(line))
                return 0;

            Match numeric = Regex.Match(line, @"WINDOW_MODE\s*=\s*(\d+)");
            int parsedValue;
            // Numeric values are clamped into 0 to 2, so WINDOW_MODE = 7; gives 2; negative or
            // overflowing numbers fail here and fall through to the text checks.
            if (numeric.Success && int.TryParse(numeric.Groups[1].Value, out parsedValue))
            {
                // Clamp to the valid three-mode range
                return Math.Max(0, Math.Min(2, parsedValue));
            }

            // Legacy boolean saves: same inversion as the old game client (true→fullscreen, false→windowed)
            if (line.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0)
                return 0;
            // These are case-insensitive substring searches and "true" is checked first, so
            // WINDOW_MODE = FALSE; gives 1 and a line with neither word gives 0.
            if (line.IndexOf("false", StringComparison.OrdinalIgnoreCase) >= 0)
                return 1;

            return 0;
        }

        /// <summary>
        /// Sets window mode in SystemEnv.txt
        /// </summary>
        private void SetWindowMode(int windowMode)
        {
            try
            {
                // The value is clamped before writing, so -3 is stored as 0.
                windowMode = Math.Max(0, Math.Min(2, windowMode));

                string systemEnvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user", "SystemEnv.txt");
                
                // Ensure SystemEnv.txt exists before trying to read it
                EnsureSystemEnvFileExists(systemEnvPath);
                
                // If the file could not be created, this read throws and the catch logs the error,
                // so nothing is written.
                var lines = File.ReadAllLines(systemEnvPath).ToList();
                
                // Find and update WINDOW_MODE line
                bool found = false;
                // Only the first line that starts with WINDOW_MODE after trimming is rewritten, in
                // the normalized KEY = value; form.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Trim().StartsWith("WINDOW_MODE"))
                    {
                        lines[i] = $"WINDOW_MODE = {windowMode};";
                        found = true;
                        break;
                    }
                }

                // A file without the key gets it appended at the end.
                if (!found)
                {
                    // Add WINDOW_MODE line if it doesn't exist
                    lines.Add($"WINDOW_MODE = {windowMode};");
                }

                // Rewriting the file triggers the watcher, which later sends the new settings back
                // to the page.
                File.WriteAllLines(systemEnvPath, lines);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error setting window mode: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets resolution in SystemEnv.txt
        /// </summary>
        private void SetResolution(string resolution)
        {
            try
            {
                string systemEnvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user", "SystemEnv.txt");
                
                // Ensure SystemEnv.txt exists before trying to read it
                EnsureSystemEnvFileExists(systemEnvPath);
                
                // Only a lowercase x separates the parts, so "1920X1080" splits into one part and
                // is rejected.
                var parts = resolution.Split('x');
                
                // int.TryParse also accepts a leading sign or surrounding spaces, and no range
                // check is applied here.
                if (parts.Length != 2 || !int.TryParse(parts[0], out int width) || !int.TryParse(parts[1], out int height))
                {
                    _loggingManager.LogError($"Invalid resolution format: {resolution}");
                    return;
                }

                var lines = File.ReadAllLines(systemEnvPath).ToList();
                
                // Find and update VIDEO_WIDTH and VIDEO_HEIGHT lines
                bool foundWidth = false;
                bool foundHeight = false;
                
                // Unlike the window-mode update, every line that contains either key anywhere is
                // rewritten, and a line containing both keys is treated only as a width line.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Contains("VIDEO_WIDTH"))
                    {
                        lines[i] = $"VIDEO_WIDTH = {width};";
                        foundWidth = true;
                    }
                    else if (lines[i].Contains("VIDEO_HEIGHT"))
                    {
                        lines[i] = $"VIDEO_HEIGHT = {height};";
                        foundHeight = true;
                    }
                }

                // Missing keys are appended, so a file lacking both ends with the width line
                // followed by the height line.
                if (!foundWidth)
                {
                    lines.Add($"VIDEO_WIDTH = {width};");
                }
                if (!foundHeight)
                {
                    lines.Add($"VIDEO_HEIGHT = {height};");
                }

                // The whole file is written back, which also triggers the watcher.
                File.WriteAllLines(systemEnvPath, lines);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error setting resolution: " + ex.Message);
            }
        }

        #endregion

        #region File Watcher

        /// <summary>
        /// Sets up file watcher for SystemEnv.txt changes
        /// </summary>
        private void SetupFileWatcher()
        {
            try
            {
                // The file is created first so the watched directory exists before the watcher is
                // constructed.
                string systemEnvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user", "SystemEnv.txt");
                EnsureSystemEnvFileExists(systemEnvPath);
                string systemEnvDirectory = Path.GetDirectoryName(systemEnvPath);
                
                // If the directory still does not exist, no watcher is created and external edits
                // go unnoticed.
                if (!Directory.Exists(systemEnvDirectory))
                {
                    _loggingManager.LogWarning("Directory does not exist: " + systemEnvDirectory);
                    return;
                }

                // The watcher covers the user directory filtered to SystemEnv.txt and reacts to
                // size, write-time and creation-time changes; it starts raising events as soon as
                // it is built.
                _fileWatcher = new FileSystemWatcher(systemEnvDirectory)
                {
                    Filter = "SystemEnv.txt",
                    NotifyFilter = NotifyFilters.Size | 
                                  NotifyFilters.LastWrite | 
                                  NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };

                // One save can raise several Changed events, and Created and Renamed go to the
                // same handler, which is why the handler debounces.
                _fileWatcher.Changed += OnSystemEnvFileChanged;
                _fileWatcher.Created += OnSystemEnvFileChanged;
                _fileWatcher.Renamed += OnSystemEnvFileChanged;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error setting up file watcher: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles SystemEnv.txt file changes
        /// </summary>
        private void OnSystemEnvFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Debounce rapid successive change notifications
                DateTime now = DateTime.Now;
                // Events are dropped while less than 1000 ms have passed since the last accepted
                // one; with events at 0 s, 0.4 s and 1.2 s, the first and the third are handled.
                if ((now - _lastFileChange).TotalMilliseconds < 1000) // 1000ms debounce
                {
                    return;
                }
                // Only accepted events move the timestamp, so the window is measured from the last
                // handled change, not from the most recent notification.
                _lastFileChange = now;
                
                // Wait a bit to ensure the file is fully written
                Task.Delay(1000).ContinueWith(_ =>
                {
                    try
                    {
                        // The path is rebuilt here instead of being taken from the event
                        // arguments, so manual triggers behave the same as watcher events.
                        string systemEnvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user", "SystemEnv.txt");
                        
                        // The stream is opened only to confirm the file can be opened while other
                        // writers still hold it; it is never read, and the language refresh and
                        // settings send run while it is open.
                        if (File.Exists(systemEnvPath))
                        {
                            // Try to open the file in read mode to ensure it's fully written and accessible
                            using (FileStream fs = new FileStream(systemEnvPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                // Reload language from SystemEnv.txt
                                _languageManager?.RefreshLanguage();
                                
                                // Send updated settings to web UI on the main thread
                                if (_webView2?.InvokeRequired == true)
                                {
                                    // Invoke blocks this background continuation until the UI
                                    // thread has read the file and posted the settings.
                                    _webView2.Invoke(new Action(() => SendGameSettingsToWeb()));
                                }
                                else
                                {
                                    SendGameSettingsToWeb();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed attempt is retried once after two more seconds; the retry only
                        // resends the game settings and does not refresh the language.
                        _loggingManager.LogError("Error reading file after change: " + ex.Message);
                        // Retry once after a longer delay if first attempt failed
                        Task.Delay(2000).ContinueWith(__ =>
                        {
                            try
                            {
                                if (_webView2?.InvokeRequired == true)
                                {
                                    _webView2.Invoke(new Action(() => SendGameSettingsToWeb()));
                                }
                                else
                                {
                                    SendGameSettingsToWeb();
                                }
                            }
                            catch (Exception retryEx)
                            {
                                _loggingManager.LogError("Error in retry: " + retryEx.Message);
                            }
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Only errors from scheduling the delayed work are caught here; failures inside
                // the continuation are logged by its own handlers.
                _loggingManager.LogError("Error handling file change: " + ex.Message);
            }
        }

        #endregion

        #region Branch Config

        /// <summary>
        /// Handles get branch config request from web UI
        /// </summary>
        private void HandleGetBranchConfigRequest()
        {
            try
            {
                // Blank stored JSON produces a null branchConfig response, which tells the page to
                // use the default.
                string jsonContent = _launcherSettingsManager?.GetBranchConfigJson();
                if (!string.IsNullOrWhiteSpace(jsonContent) && jsonContent.Trim() != "")
                {
                    // Only send branch config if a valid one exists
                    BranchConfig branchConfig = _launcherSettingsManager.GetBranchConfig();
                    if (branchConfig == null)
                    {
                        SendMessage(BuildBranchConfigResponseMessage(null, null));
                    }
                    else
                    {
                        // Send branch config response with actual config data
                        SendMessage(BuildBranchConfigResponseMessage(branchConfig, jsonContent));
                    }
                }
                else
                {
                    // Send empty branch config to indicate default should be used
                    SendMessage(BuildBranchConfigResponseMessage(null, null));
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling get branch config request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles get current language request from web UI
        /// </summary>
        private void HandleGetCurrentLanguageRequest()
        {
            try
            {
                // Falls back to "EN" when no language can be read.
                string currentLanguage = _languageManager?.CurrentLanguage ?? "EN";
                string messageJson = $"{{\"action\":\"currentLanguageResponse\",\"language\":\"{currentLanguage}\"}}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling get current language request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles set branch config request from web UI
        /// </summary>
        private void HandleSetBranchConfigRequest(string message)
        {
            try
            {
                // First, extract the jsonContent string
                string jsonContent = ExtractStringFromMessage(message, "jsonContent");
                if (jsonContent == null)
                {
                    _loggingManager.LogWarning("Failed to extract branch config content from message");
                    return;
                }

                // If jsonContent is empty, clear the branch config
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    // After clearing, the config is read again and whatever comes back is written
                    // to the game config files; a null result leaves those files unchanged.
                    _launcherSettingsManager?.ClearBranchConfig();
                    _versionManager?.SetBranchConfig(null);
                    _loggingManager.LogInfo("Branch config cleared - reverting to production");
                    
                    // Reset config files to production when clearing branch config
                    BranchConfig productionConfig = _launcherSettingsManager?.GetBranchConfig();
                    UpdateConfigFileWithBranchConfig(productionConfig);
                    
                    // Send response to update UI
                    SendMessage(BuildBranchConfigResponseMessage(null, null));
                    return;
                }

                // Save branch config
                bool validConfig = _launcherSettingsManager?.SaveBranchConfig(jsonContent) == true;
                if (!validConfig)
                {
                    _loggingManager.LogWarning("Invalid Branch");
                    SendMessage(BuildBranchConfigResponseMessage(null, null));
                    return;
                }
                
                // Get saved branch config
                BranchConfig savedConfig = _launcherSettingsManager?.GetBranchConfig();
                // A config that saved but could not be resolved is reported to the page as a null
                // branch config.
                if (savedConfig == null)
                {
                    _loggingManager.LogWarning("Branch config saved but failed to resolve from server");
                    SendMessage(BuildBranchConfigResponseMessage(null, null));
                    return;
                }
                
                // Update VersionManager with branch config
                _versionManager?.SetBranchConfig(savedConfig);
                
                // VersionManager receives the branch before this log line, so later manifest
                // fetches use it.
                _loggingManager.LogInfo("Branch config saved: " + savedConfig.BranchName + " (ID: " + savedConfig.BranchId + ")");
                
                // Update configOptions.xml and WorldInfo.xml with branch config server IP/Port
                UpdateConfigFileWithBranchConfig(savedConfig);
                
                // Send response with branch config
                SendMessage(BuildBranchConfigResponseMessage(savedConfig, jsonContent));
                
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling set branch config request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles select branch config file request from web UI
        /// </summary>
        private void HandleSelectBranchConfigFileRequest()
        {
            // Control.Invoke runs the delegate on the control's thread and waits, and the modal
            // dialog then blocks until the user closes it.
            try
            {
                // Show the file dialog on the UI thread
                _webView2.Invoke(new MethodInvoker(delegate
                {
                    try
                    {
                        using (OpenFileDialog openFileDialog = new OpenFileDialog())
                        {
                            // Whatever the chosen file contains is read as UTF-8 text and passed
                            // unchanged to SaveBranchConfig, which decides whether it is a valid
                            // branch.
                            openFileDialog.Filter = "Branch build.yaml (*.yaml;*.yml)|*.yaml;*.yml|All files (*.*)|*.*";
                            openFileDialog.FilterIndex = 1;
                            openFileDialog.RestoreDirectory = true;
                            openFileDialog.Title = "Select Branch";

                            // Closing the dialog any other way than OK sends a failure with the
                            // "cancelled" error key.
                            if (openFileDialog.ShowDialog() == DialogResult.OK)
                            {
                                string selectedFilePath = openFileDialog.FileName;
                                
                                try
                                {
                                    // Read the selected file
                                    string jsonContent = File.ReadAllText(selectedFilePath, System.Text.Encoding.UTF8);
                                    
                                    // Save branch config
                                    if (_launcherSettingsManager?.SaveBranchConfig(jsonContent) == true)
                                    {
                                        // A saved config that cannot be resolved is reported with
                                        // its own error text instead of "invalid_build".
                                        BranchConfig branchConfig = _launcherSettingsManager?.GetBranchConfig();
                                        if (branchConfig != null)
                                        {
                                            // Update VersionManager with branch config
                                            _versionManager?.SetBranchConfig(branchConfig);
                                            
                                            // Update configOptions.xml and WorldInfo.xml with branch config server IP/Port
                                            UpdateConfigFileWithBranchConfig(branchConfig);
                                            
                                            // Serialize branch config to JSON with escaped values
                                            string serializedJson = BranchConfig.SerializeToJson(branchConfig);
                                            // The success message carries the config as serialized
                                            // by BranchConfig, not the raw file text.
                                            string messageJson = BuildBranchConfigFileSelectedMessage(branchConfig, serializedJson, true);
                                            SendMessage(messageJson);
                                            _loggingManager.LogInfo("Branch config loaded from file: " + branchConfig.BranchName + " (ID: " + branchConfig.BranchId + ")");
                                        }
                                        else
                                        {
                                            string errorMessageJson = BuildBranchConfigFileSelectedMessage(null, null, false, "Failed to load branch config from server");
                                            SendMessage(errorMessageJson);
                                        }
                                    }
                                    else
                                    {
                                        // "invalid_build" is a key sent to the page, not display
                                        // text.
                                        string errorMessageJson = BuildBranchConfigFileSelectedMessage(null, null, false, "invalid_build");
                                        SendMessage(errorMessageJson);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // File read errors are sent to the page with the exception
                                    // message and also logged.
                                    string errorMessageJson = BuildBranchConfigFileSelectedMessage(null, null, false, "Error reading file: " + ex.Message);
                                    SendMessage(errorMessageJson);
                                    _loggingManager.LogError("Error reading branch config file: " + ex.Message);
                                }
                            }
                            else
                            {
                                // Cancelling is reported as a failed selection so the page can
                                // reset its state.
                                string cancelledMessageJson = BuildBranchConfigFileSelectedMessage(null, null, false, "cancelled");
                                SendMessage(cancelledMessageJson);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures while creating or showing the dialog are reported to the page
                        // as well as logged.
                        string errorMessageJson = BuildBranchConfigFileSelectedMessage(null, null, false, "Error opening file dialog: " + ex.Message);
                        SendMessage(errorMessageJson);
                        _loggingManager.LogError("Error opening file dialog: " + ex.Message);
                    }
                }));
            }
            catch (Exception ex)
            {
                // Only exceptions from the Invoke call itself reach this catch.
                _loggingManager.LogError("Error handling select branch config file request: " + ex.Message);
            }
        }

        #endregion

        #region Audio Settings Methods

        /// <summary>
        /// Handles audio muted setting request from web UI
        /// </summary>
        private void HandleAudioMutedSettingRequest(string message)
        {
            try
            {
                // A missing or non-literal value reads as false, which unmutes.
                bool muted = ExtractBooleanFromMessage(message, "muted");
                HandleAudioMutedSetting(muted);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling audio muted setting: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles get audio muted request from web UI
        /// </summary>
        private void HandleGetAudioMutedRequest()
        {
            try
            {
                // The reply reflects the saved setting, not the page's own state.
                bool audioMuted = _launcherSettingsManager?.AudioMuted ?? false;
                string messageJson = "{\"action\":\"audioMutedResponse\",\"muted\":" + audioMuted.ToString().ToLower() + "}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling get audio muted request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles audio muted setting change
        /// </summary>
        public void HandleAudioMutedSetting(bool muted)
        {
            try
            {
                if (_launcherSettingsManager != null)
                {
                    // Only the setting is stored; the page applies the mute itself, and
                    // ApplySavedAudioStateAsync reapplies it after each navigation.
                    _launcherSettingsManager.AudioMuted = muted;
                }
                else
                {
                    _loggingManager.LogError("LauncherSettingsManager is null - cannot save audio muted setting");
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error updating audio muted setting: " + ex.Message);
            }
        }

        #endregion

        #region Video Settings Methods

        /// <summary>
        /// Handles video disabled setting request from web UI
        /// </summary>
        private void HandleVideoDisabledSettingRequest(string message)
        {
            try
            {
                // A missing or non-literal value reads as false, which turns video back on.
                bool disabled = ExtractBooleanFromMessage(message, "disabled");
                HandleVideoDisabledSetting(disabled);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling video disabled setting: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles get video disabled request from web UI
        /// </summary>
        private void HandleGetVideoDisabledRequest()
        {
            try
            {
                // The reply reflects the saved setting.
                bool videoDisabled = _launcherSettingsManager?.VideoDisabled ?? false;
                string messageJson = "{\"action\":\"videoDisabledResponse\",\"disabled\":" + videoDisabled.ToString().ToLower() + "}";
                SendMessage(messageJson);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error handling get video disabled request: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles video disabled setting change
        /// </summary>
        public void HandleVideoDisabledSetting(bool disabled)
        {
            try
            {
                if (_launcherSettingsManager != null)
                {
                    // Only stored here; the page is told the value through versionInfo and
                    // videoDisabledResponse.
                    _launcherSettingsManager.VideoDisabled = disabled;
                }
                else
                {
                    _loggingManager.LogError("LauncherSettingsManager is null - cannot save video disabled setting");
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error updating video disabled setting: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the saved audio muted state to the web UI
        /// </summary>
        private async Task ApplySavedAudioStateAsync()
        {
            try
            {
                // Without a core, no script runs and the page keeps its current audio state.
                if (_webView2?.CoreWebView2 == null)
                    return;

                // The script only calls applyAudioMutedState if the page defines it, passing the
                // saved state as a lowercase boolean literal, so pages without that function are
                // left unchanged.
                bool audioMuted = _launcherSettingsManager?.AudioMuted ?? false;
                
                // Execute JavaScript to set the audio muted state
                await _webView2.CoreWebView2.ExecuteScriptAsync($"if (typeof applyAudioMutedState === 'function') {{ applyAudioMutedState({audioMuted.ToString().ToLower()}); }}");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error applying saved audio state: " + ex.Message);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Disposes resources
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The core handlers are removed only if a core exists.
                if (_webView2?.CoreWebView2 != null)
                {
                    _webView2.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                    _webView2.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                }

                // The watcher's Changed and Created handlers are detached before the watcher is
                // disposed.
                if (_fileWatcher != null)
                {
                    _fileWatcher.Changed -= OnSystemEnvFileChanged;
                    _fileWatcher.Created -= OnSystemEnvFileChanged;
                    _fileWatcher.Dispose();
                }

                // Clearing the flag would let a later setup subscribe again; the content-ready and
                // failure latches keep their values.
                _isInitialized = false;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error disposing WebView2CommunicationManager: " + ex.Message);
            }
        }

        #endregion
    }
}
