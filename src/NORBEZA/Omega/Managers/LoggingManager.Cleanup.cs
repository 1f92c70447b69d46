using System;
using System.IO;
using System.Linq;

namespace NORBEZA.Omega.Managers
{
    public partial class LoggingManager
    {
        /// <summary>
        /// Keeps the newest MaxLogFiles log files in the logs directory and deletes the rest.
        /// </summary>
        private void CleanupOldLogFiles()
        {
            try
            {
                var oldFiles = new DirectoryInfo(_logsDirectory).GetFiles("*.log")
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Skip(MaxLogFiles);
                foreach (var file in oldFiles)
                {
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                LogWarning("Could not clean up old log files: " + ex.Message);
            }
        }
    }
}
