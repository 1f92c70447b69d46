using System;
using System.IO;
using System.Windows.Forms;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Keeps one launcher per install folder: the first one holds a lock on a file next to the exe.
    /// A file lock, unlike a named Mutex under Mono, also refuses a second process.
    /// </summary>
    public class SingleInstanceManager : IDisposable
    {
        private const string LockFileName = "launcher.lock";
        private readonly LoggingManager _loggingManager;
        private FileStream _lockStream;

        public event Action OnInstanceAlreadyRunning;

        public SingleInstanceManager(LoggingManager loggingManager)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
        }

        /// <summary>
        /// True when this process now holds the instance lock.
        /// </summary>
        public bool CheckFirstInstance()
        {
            if (_lockStream != null)
                return true;

            string lockPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LockFileName);
            FileStream stream = null;
            try
            {
                stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                stream.Lock(0, 1);
                _lockStream = stream;
                return true;
            }
            catch (IOException ex)
            {
                stream?.Dispose();
                _loggingManager.LogWarning("Another launcher holds " + lockPath + ": " + ex.Message);
                return false;
            }
        }

        public void HandleInstanceAlreadyRunning(string appName)
        {
            _loggingManager.LogWarning(appName + " is already running; this instance exits.");
            MessageBox.Show(appName + " is already running.", appName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            OnInstanceAlreadyRunning?.Invoke();
        }

        public void Dispose()
        {
            if (_lockStream == null)
                return;

            try
            {
                _lockStream.Unlock(0, 1);
            }
            catch (IOException)
            {
            }
            _lockStream.Dispose();
            _lockStream = null;
        }
    }
}
