/*
 * Writes timestamped INFO, WARNING and ERROR lines to launcher.log in a logs folder under the app
 * base directory. The file is opened and closed for every entry, so no handle stays open between
 * writes. The constructor deletes any previous log, creates an empty one, writes a header and then
 * calls CleanupOldLogFiles. It can also install process-wide crash handlers. Those handlers are
 * static and write through AppendLauncherCrashHandlerLog using the path stored by the latest
 * constructor. Write failures go to debug output instead of throwing, except in the constructor,
 * which shows a message box and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Manages logging for the launcher with automatic log file management
    /// </summary>
    public partial class LoggingManager
    {
        private string _logFilePath;
        private string _logsDirectory;
        private const int MaxLogFiles = 5; // Keep only the last 5 log files
        /// <summary>
        /// These fields are static and therefore shared by all instances. Each constructor call
        /// overwrites them, and the crash handlers read whatever the latest call stored.
        /// </summary>
        private static bool _launcherCrashLogging;
        private static string _launcherAppPath;

        /// <summary>
        /// A null logFilePath means logs/launcher.log under AppContext.BaseDirectory. crashLogging
        /// true installs the unhandled-exception handlers before the log file is recreated.
        /// </summary>
        public LoggingManager(string logFilePath = null, bool crashLogging = false)
        {
            try
            {
                // Always use launcher startup directory for logs directory
                var launcherStartupDir = AppContext.BaseDirectory;
                
                _logsDirectory = Path.Combine(launcherStartupDir, "logs");
                _logFilePath = logFilePath ?? Path.Combine(_logsDirectory, "launcher.log");
                _launcherCrashLogging = crashLogging;
                // Guarantees a trailing backslash, so a base directory without one gets it
                // appended, while one that already ends in a backslash is kept as is.
                _launcherAppPath = launcherStartupDir.EndsWith("\\", StringComparison.Ordinal) ? launcherStartupDir : launcherStartupDir + "\\";

                // Ensure logs directory exists
                if (!Directory.Exists(_logsDirectory))
                {
                    Directory.CreateDirectory(_logsDirectory);
                }

                // Each call adds another pair of handlers, so constructing with crashLogging true
                // more than once per process would log every crash repeatedly.
                if (crashLogging)
                {
                    WireLauncherCrashHandlers();
                }

                // Remove existing launcher.log if it exists before creating new one
                if (File.Exists(_logFilePath))
                {
                    // A failed delete only warns the user. The StreamWriter below opens the same
                    // path without append, which truncates any content that is still there.
                    try
                    {
                        File.Delete(_logFilePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Could not delete existing launcher.log. Reason: {ex.Message}",
                            "Launcher Log Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // Create fresh log file with current timestamp header
                using (StreamWriter sw = new StreamWriter(_logFilePath)) { }

                // Log header information
                LogInfo($"=== Game Launcher Started at {DateTime.Now} ===");
                LogInfo($"Launcher Version: {Application.ProductVersion}");
                LogInfo($"Launcher Startup Directory: {launcherStartupDir}");
                LogInfo($"Logs Directory: {_logsDirectory}");

                // Cleanup old log files (in case we have more than 5 from previous runs)
                CleanupOldLogFiles();
            }
            catch (Exception ex)
            {
                // Errors are shown because the log file cannot be relied on at this point. The
                // exception is then rethrown, so Main's constructor fails as well.
                MessageBox.Show($"Could not set up logging. Reason: {ex.Message}", "Logging Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw;
            }
        }

        /// <summary>
        /// Wires up handlers so all unhandled exceptions and main-thread errors are appended to launcher.log.
        /// Call when launcher crash logging is enabled (e.g. after login). Safe to call only once per session.
        /// </summary>
        public static void WireLauncherCrashHandlers()
        {
            // Subscribes two handlers: one for exceptions that escape any thread, and one for
            // exceptions raised on the Windows Forms UI thread. The empty catch ensures that
            // wiring them can never throw.
            try
            {
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    // ExceptionObject is not guaranteed to be an Exception, so the non-Exception
                    // branch formats the raw object instead.
                    var ex = e.ExceptionObject as Exception;
                    string detail = ex != null ? $"{ex.GetType().FullName}: {ex.Message}\nStack Trace:\n{ex.StackTrace}" : $"UnhandledException (non-Exception): {e.ExceptionObject}";
                    AppendLauncherCrashHandlerLog("UnhandledException", detail);
                };
                Application.ThreadException += (s, e) =>
                {
                    var ex = e.Exception;
                    string detail = $"{ex.GetType().FullName}: {ex.Message}\nStack Trace:\n{ex.StackTrace}";
                    AppendLauncherCrashHandlerLog("ThreadException", detail);
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// This method is static, so it builds the path from _launcherAppPath rather than the
        /// instance's _logFilePath. It always writes to logs/launcher.log, even if a custom path
        /// was given. It does nothing if no constructor has run, and it swallows every error so
        /// that a crash handler never throws.
        /// </summary>
        private static void AppendLauncherCrashHandlerLog(string type, string detail)
        {
            if (string.IsNullOrEmpty(_launcherAppPath)) return;
            try
            {
                var logsDir = Path.Combine(_launcherAppPath, "logs");
                var logPath = Path.Combine(logsDir, "launcher.log");
                if (!Directory.Exists(logsDir))
                    Directory.CreateDirectory(logsDir);
                using (var sw = File.AppendText(logPath))
                {
                    sw.WriteLine($"---------------------------------------------");
                    sw.WriteLine($"{type} in Game Launcher at {DateTime.Now}");
                    sw.WriteLine(detail);
                    sw.WriteLine($"---------------------------------------------");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each entry has one-second timestamp resolution. The debug output gets the message
        /// without its timestamp.
        /// </summary>
        public void LogInfo(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] INFO: {message}";
                using (StreamWriter sw = File.AppendText(_logFilePath))
                {
                    sw.WriteLine(logEntry);
                }
                Debug.WriteLine($"[Launcher INFO] {message}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to write info log: {ex.Message}");
            }
        }

        /// <summary>
        /// When an exception is given, its message is appended to the same line and its stack trace
        /// goes on the next line. Unlike Info and Warning, the full formatted entry is also echoed
        /// to debug output.
        /// </summary>
        public void LogError(string message, Exception ex = null)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR: {message}";
                if (ex != null)
                {
                    logEntry += $" | Exception: {ex.Message}";
                    if (ex.StackTrace != null)
                    {
                        logEntry += $"\nStackTrace: {ex.StackTrace}";
                    }
                }
                using (StreamWriter sw = File.AppendText(_logFilePath))
                {
                    sw.WriteLine(logEntry);
                }
                Debug.WriteLine($"[Launcher ERROR] {logEntry}");
            }
            catch (Exception logEx)
            {
                Debug.WriteLine($"Failed to write error log: {logEx.Message}");
            }
        }

        /// <summary>
        /// Uses the same open-append-close pattern as LogInfo, so entries from different levels
        /// interleave in call order within one file.
        /// </summary>
        public void LogWarning(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WARNING: {message}";
                using (StreamWriter sw = File.AppendText(_logFilePath))
                {
                    sw.WriteLine(logEntry);
                }
                Debug.WriteLine($"[Launcher WARNING] {message}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to write warning log: {ex.Message}");
            }
        }

        public string GetLogFilePath()
        {
            return _logFilePath;
        }

        public string GetLogsDirectory()
        {
            return _logsDirectory;
        }
    }
}
