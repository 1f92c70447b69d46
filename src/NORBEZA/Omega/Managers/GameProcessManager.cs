using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Manages the game executable process lifecycle.
    /// </summary>
    public class GameProcessManager
    {
        // Events
        public event Action<bool> OnGameStateChanged;
        public event Action<string> OnStatusUpdate;
        public event Action OnGameExited;
        public event Action OnNORBEZANotFound;

        // Fields
        private Process _gameProcess;
        /// <summary>
        /// Used only when the caller passes a null or empty argument list.
        /// </summary>
        private static readonly string[] DefaultArguments = new[] { "DBOO" };
        private const string DefaultEntrypoint = "NorbezaClient.exe";
        /// <summary>
        /// Kept after exit so KillAllGameProcesses can find copies of the client that this instance
        /// started earlier.
        /// </summary>
        private string _lastLaunchedProcessName = "NorbezaClient";
        private bool _isGameRunning;
        private readonly LoggingManager _loggingManager;
        private readonly string _appPath;

        public GameProcessManager(LoggingManager loggingManager, string appPath)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _appPath = appPath ?? throw new ArgumentNullException(nameof(appPath));
        }

        /// <summary>
        /// Gets whether the game is currently running
        /// </summary>
        public bool IsGameRunning => _isGameRunning;

        /// <summary>
        /// Gets the current game process
        /// </summary>
        public Process GameProcess => _gameProcess;

        /// <summary>
        /// Starts the game executable process
        /// </summary>
        public async Task<bool> StartGameProcess(
            string serverIp,
            string serverPort,
            string entrypoint = null,
            string[] arguments = null,
            string bugTrapIp = null,
            string bugTrapPort = null,
            string bugTrapFolder = null)
        {
            try
            {
                // A relative entrypoint with '/' separators is resolved against the app folder.
                string selectedEntrypoint = string.IsNullOrWhiteSpace(entrypoint) ? DefaultEntrypoint : entrypoint.Trim().Replace('/', Path.DirectorySeparatorChar);
                string[] selectedArguments = arguments != null && arguments.Length > 0 ? arguments : DefaultArguments;
                string gameExePath = Path.Combine(_appPath, selectedEntrypoint);

                // Verify the game executable exists
                if (!File.Exists(gameExePath))
                {
                    OnStatusUpdate?.Invoke("norbeza_exe_not_found_message");
                    OnNORBEZANotFound?.Invoke();
                    _loggingManager.LogWarning("Game executable not found at: " + gameExePath);
                    return false;
                }

                // Update configOptions.xml with the selected server address
                UpdateConfigFile(serverIp, serverPort, bugTrapIp, bugTrapPort, bugTrapFolder);

                string processArguments = BuildProcessArguments(selectedArguments);

                _lastLaunchedProcessName = GetProcessNameWithoutExtension(selectedEntrypoint);

                // A relaunch releases the previous handle; that launch's monitor then stops
                // without reporting, and the new process gets a monitor of its own.
                Process previousProcess = _gameProcess;
                Process gameProcess = _gameProcess = new Process();
                previousProcess?.Dispose();
                _gameProcess.StartInfo.FileName = gameExePath;
                _gameProcess.StartInfo.WorkingDirectory = _appPath;
                _gameProcess.StartInfo.UseShellExecute = false;
                _gameProcess.StartInfo.CreateNoWindow = false;
                _gameProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                _gameProcess.StartInfo.Arguments = processArguments;

                bool started = _gameProcess.Start();

                if (!started)
                {
                    // Start returns false only when an existing process was reused; with
                    // UseShellExecute off, it normally throws instead.
                    throw new Exception("Failed to start " + selectedEntrypoint + " process");
                }

                _isGameRunning = true;
                OnGameStateChanged?.Invoke(true);
                _loggingManager.LogInfo(("Game process started: " + selectedEntrypoint + " " + processArguments).Trim());

                // Wait a moment to ensure the process actually launches
                await Task.Delay(2000);

                // Set up process monitoring in background
                Task.Run(() => MonitorGameProcess(gameProcess));

                return true;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Failed to start game process", ex);
                return false;
            }
        }

        private static string BuildProcessArguments(string[] arguments)
        {
            if (arguments == null || arguments.Length == 0)
            {
                return string.Empty;
            }

            return string.Join(" ", arguments.Select(QuoteProcessArgument));
        }

        /// <summary>
        /// Empty arguments become "" so they still take up a position. Arguments with spaces, tabs
        /// or quotes are wrapped, with inner quotes escaped as \" and trailing backslashes doubled
        /// so that they don't escape the closing quote.
        /// </summary>
        private static string QuoteProcessArgument(string argument)
        {
            if (string.IsNullOrEmpty(argument))
            {
                return "\"\"";
            }

            if (argument.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0)
            {
                return "\"" + argument.Replace("\"", "\\\"") + new string('\\', argument.Length - argument.TrimEnd('\\').Length) + "\"";
            }

            return argument;
        }

        private static string GetProcessNameWithoutExtension(string entrypoint)
        {
            string fileName = Path.GetFileName(entrypoint);

            if (string.IsNullOrWhiteSpace(fileName))
            {
                // Falls back to the default client name when the entrypoint has no file-name part,
                // for example when it ends with a separator.
                return "NorbezaClient";
            }

            return Path.GetFileNameWithoutExtension(fileName);
        }

        /// <summary>
        /// Updates the configOptions.xml file with the server IP and port
        /// </summary>
        private void UpdateConfigFile(string serverIp, string serverPort, string bugTrapIp = null, string bugTrapPort = null, string bugTrapFolder = null)
        {
            UpdateConfigFileStatic(serverIp, serverPort, _appPath, bugTrapIp, bugTrapPort, bugTrapFolder);
        }

        /// <summary>
        /// Updates the configOptions.xml file with the server IP and port (Static version)
        /// </summary>
        public static void UpdateConfigFileStatic(string serverIp, string serverPort, string appPath = null, string bugTrapIp = null, string bugTrapPort = null, string bugTrapFolder = null)
        {
            // Every failure is swallowed, including a missing file, a missing root element or bad
            // XML, and the game launch goes ahead unchanged.
            try
            {
                if (string.IsNullOrEmpty(appPath))
                {
                    appPath = AppDomain.CurrentDomain.BaseDirectory;
                }

                string configPath = Path.Combine(appPath, "configOptions.xml");

                if (!File.Exists(configPath))
                {
                    // Can't log here since this is a static method - just return silently
                    return;
                }

                // Load the XML document
                var doc = new System.Xml.XmlDocument();
                doc.Load(configPath);

                // Navigate to config_options node
                var configNode = doc.SelectSingleNode("/config_options");
                if (configNode == null)
                {
                    return;
                }

                // Update server settings if provided
                var serverNodes = doc.SelectNodes("/config_options/op");
                // Every op element gets the same ip and port, and the attributes are created when
                // they are missing. Null values are written as empty strings.
                if (serverNodes != null && serverNodes.Count > 0)
                {
                    foreach (System.Xml.XmlNode serverNode in serverNodes)
                    {
                        SetOrCreateAttribute(serverNode, "ip", serverIp);
                        SetOrCreateAttribute(serverNode, "port", serverPort);
                    }
                }

                // Update crash report (BUGTRAP) if any value is provided
                bool hasCrashReportSettings = !string.IsNullOrWhiteSpace(bugTrapIp) ||
                                               !string.IsNullOrWhiteSpace(bugTrapPort) ||
                                               !string.IsNullOrWhiteSpace(bugTrapFolder);
                // The BUGTRAP element is touched only when at least one crash-report value is
                // given. Any values left null are then written as empty strings.
                if (hasCrashReportSettings)
                {
                    var bugTrapNode = doc.SelectSingleNode("/config_options/BUGTRAP");
                    if (bugTrapNode == null)
                    {
                        // Create BUGTRAP node if it doesn't exist
                        bugTrapNode = doc.CreateElement("BUGTRAP");
                        configNode.AppendChild(bugTrapNode);
                    }

                    SetOrCreateAttribute(bugTrapNode, "ip", bugTrapIp ?? "");
                    SetOrCreateAttribute(bugTrapNode, "port", bugTrapPort ?? "");
                    SetOrCreateAttribute(bugTrapNode, "folder", bugTrapFolder ?? "");
                }

                // Save the document
                doc.Save(configPath);
            }
            catch (Exception)
            {
                // Silent fail for static method
            }
        }

        /// <summary>
        /// Helper method to set or create an XML attribute
        /// </summary>
        private static void SetOrCreateAttribute(System.Xml.XmlNode node, string name, string value)
        {
            if (node?.Attributes == null) return;

            System.Xml.XmlAttribute attr = node.Attributes[name];
            if (attr == null)
            {
                attr = node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attr);
            }

            attr.Value = value ?? "";
        }

        /// <summary>
        /// Monitors the game process for termination
        /// </summary>
        private void MonitorGameProcess(Process gameProcess)
        {
            try
            {
                // A StopGameProcess call ends this loop within one polling interval, because it
                // clears _isGameRunning.
                while (gameProcess == _gameProcess && !gameProcess.HasExited && _isGameRunning)
                {
                    System.Threading.Thread.Sleep(5000); // Check every 5 seconds
                }

                if (gameProcess != _gameProcess)
                    return;

                // This runs whether the game exited or was stopped, so OnGameStateChanged(false)
                // can fire twice after StopGameProcess.
                _isGameRunning = false;
                OnGameStateChanged?.Invoke(false);
                OnGameExited?.Invoke();
                _loggingManager.LogInfo("Game process has exited");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error monitoring game process", ex);
                _isGameRunning = false;
                OnGameStateChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Forcefully stops the game process
        /// </summary>
        public void StopGameProcess()
        {
            try
            {
                // Stops only the process started by this instance. KillAllGameProcesses also
                // catches stray copies by name.
                if (_gameProcess != null && !_gameProcess.HasExited)
                {
                    _gameProcess.Kill();
                    _gameProcess.WaitForExit(5000);
                    _loggingManager.LogInfo("Game process stopped");
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error stopping game process", ex);
            }
            finally
            {
                // State is cleared even if Kill or the wait failed.
                _isGameRunning = false;
                OnGameStateChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Kills all running game/client processes, including the selected entrypoint.
        /// </summary>
        public void KillAllGameProcesses()
        {
            KillProcessesByName(_lastLaunchedProcessName);

            // "NORBEZA" processes are also killed unless the last entrypoint was already named NORBEZA, so
            // no name is killed twice.
            if (!string.Equals(_lastLaunchedProcessName, "NORBEZA", StringComparison.OrdinalIgnoreCase))
            {
                KillProcessesByName("NORBEZA");
            }
        }

        private void KillProcessesByName(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                return;
            }

            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                foreach (var proc in processes)
                {
                    try
                    {
                        // Each process is handled on its own, so one failure does not stop the
                        // rest, and every handle is disposed.
                        proc.Kill();
                        proc.WaitForExit(3000);
                        _loggingManager.LogInfo($"Killed {processName} process with ID: {proc.Id}");
                    }
                    catch (Exception procEx)
                    {
                        _loggingManager.LogError($"Error killing {processName} process {proc.Id}: {procEx.Message}");
                    }
                    finally
                    {
                        proc.Dispose();
                    }
                }

                if (processes.Length > 0)
                {
                    // Counts every match, including any that could not be killed.
                    _loggingManager.LogInfo($"Killed {processes.Length} {processName} process(es)");
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error killing {processName} processes", ex);
            }
        }

        /// <summary>
        /// Cleanup the process manager
        /// </summary>
        public void Dispose()
        {
            try
            {
                _isGameRunning = false;
                _gameProcess?.Dispose();
                _gameProcess = null;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error disposing GameProcessManager", ex);
            }
        }
    }
}
