/*
 * Supports download space checks. It looks up free space on the drive that holds a path, formats
 * byte counts for display, recognizes disk-full failures anywhere in an exception chain, and
 * builds a pipe-separated status string for the not-enough-space case.
 * BuildInsufficientSpaceStatus uses the drive lookup only for its label and takes both byte counts
 * from the caller.
 */
using System;
using System.IO;

namespace NORBEZA.Omega.Managers
{
    internal static class DiskSpaceHelper
    {
        /// <summary>
        /// Extra margin beyond total package sizes before downloads (coins cache, temp files, NTFS reserve).
        /// </summary>
        public const long DownloadSafetyBufferBytes = 1024L * 1024L * 1024L; // 1 GB

        private const int HResultDiskFull = unchecked((int)0x80070070); // ERROR_DISK_FULL

        public static bool TryGetAvailableFreeSpace(string path, out long availableBytes, out string driveLabel)
        {
            availableBytes = 0L;
            driveLabel = string.Empty;

            try
            {
                // The path is made absolute first, so a relative path resolves against the current
                // directory. driveLabel is set before the readiness check, so it is filled even
                // when false is returned; D:\Games\x gives D:.
                var fullPath = Path.GetFullPath(path);
                var root = Path.GetPathRoot(fullPath);
                if (string.IsNullOrWhiteSpace(root))
                {
                    return false;
                }

                driveLabel = root.TrimEnd('\\', '/');
                var drive = new DriveInfo(root);
                if (!drive.IsReady)
                {
                    return false;
                }

                // AvailableFreeSpace reflects the current user's disk quota, so it can be lower
                // than the drive's total free space.
                availableBytes = drive.AvailableFreeSpace;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string FormatBytes(long bytes)
        {
            if (bytes < 0L)
            {
                bytes = 0L;
            }

            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            var index = 0;
            // Divides by 1024 until the value is under 1024 or the unit is TB: 1536 gives 1.5 KB,
            // and larger sizes stay in TB. The number uses the current culture's decimal
            // separator.
            while (value >= 1024.0 && index < units.Length - 1)
            {
                value /= 1024.0;
                index++;
            }

            return string.Format("{0:0.##} {1}", value, units[index]);
        }

        public static bool IsDiskFullException(Exception ex)
        {
            // Walks the whole InnerException chain, so a disk-full cause wrapped in another
            // exception is still found. Message text is checked only at IOException levels and
            // covers several localized wordings.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current.HResult == HResultDiskFull)
                {
                    return true;
                }

                if (current is IOException)
                {
                    var message = current.Message ?? string.Empty;
                    if (message.IndexOf("disk full", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        message.IndexOf("not enough space", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        message.IndexOf("insufficient disk space", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        message.IndexOf("espaço insuficiente", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        message.IndexOf("espace insuffisant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        message.IndexOf("speicherplatz", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static string BuildInsufficientSpaceStatus(string path, long requiredBytes, long availableBytes)
        {
            // Only the drive label comes from this lookup, and it falls back to C: when the path
            // has no root or cannot be resolved.
            TryGetAvailableFreeSpace(path, out _, out string driveLabel);
            if (string.IsNullOrWhiteSpace(driveLabel))
            {
                driveLabel = "C:";
            }

            // With 5368709120 bytes required and 1073741824 available on D:, the result is
            // error_insufficient_disk_space|5 GB|1 GB|D:.
            return string.Format(
                "error_insufficient_disk_space|{0}|{1}|{2}",
                FormatBytes(requiredBytes),
                FormatBytes(availableBytes),
                driveLabel);
        }
    }
}
