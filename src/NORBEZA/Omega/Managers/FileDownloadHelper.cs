/*
 * Downloads a URL to a temporary file next to the destination and then moves it into place, so the
 * destination only ever holds a finished download. DownloadToFileAsync clears any leftover
 * temporary file, streams the response into it through DownloadToTempAsync, commits it with
 * CommitTempFile, and reports 100 only after the move. While data arrives, progress goes from 0 to
 * 99. IsRetriableDownloadError lets callers tell transient network or file errors from disk-full
 * and other failures.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace NORBEZA.Omega.Managers
{
    internal static class FileDownloadHelper
    {
        /// <summary>
        /// Suffix appended to the destination path to name the temporary file, e.g. "game.pak"
        /// downloads to "game.pak.omega-download".
        /// </summary>
        public const string TempDownloadExtension = ".omega-download";
        /// <summary>
        /// 300,000 ms, applied per read or write on the response stream.
        /// </summary>
        private const int ReadWriteTimeoutMs = 5 * 60 * 1000;

        /// <summary>
        /// Disk-full is tested first because it usually surfaces as an IOException and would
        /// otherwise be treated as retriable. WebException statuses other than the five listed
        /// return false. Other exception types recurse into InnerException, so a wrapped
        /// IOException or timeout still counts.
        /// </summary>
        public static bool IsRetriableDownloadError(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (DiskSpaceHelper.IsDiskFullException(ex))
            {
                return false;
            }

            if (ex is IOException || ex is UnauthorizedAccessException)
            {
                return true;
            }

            if (ex is WebException webException)
            {
                return webException.Status == WebExceptionStatus.Timeout ||
                       webException.Status == WebExceptionStatus.ConnectFailure ||
                       webException.Status == WebExceptionStatus.NameResolutionFailure ||
                       webException.Status == WebExceptionStatus.ReceiveFailure ||
                       webException.Status == WebExceptionStatus.SendFailure;
            }

            return ex.InnerException != null && IsRetriableDownloadError(ex.InnerException);
        }

        /// <summary>
        /// Errors from the delete are swallowed, so a locked or read-only leftover never stops the
        /// caller.
        /// </summary>
        public static void SafeDelete(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The existing destination is deleted before the move, because File.Move(string, string)
        /// throws when the target already exists. A missing temp file raises FileNotFoundException.
        /// </summary>
        public static void CommitTempFile(string tempPath, string destinationPath)
        {
            if (!File.Exists(tempPath))
            {
                throw new FileNotFoundException("Temporary download file was not created.", tempPath);
            }

            string dir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            File.Move(tempPath, destinationPath);
        }

        public static async Task<long> DownloadToFileAsync(
            string fileUrl,
            string destinationPath,
            string userAgent,
            Action<int> reportProgress,
            CancellationToken cancellationToken = default)
        {
            // Any leftover temporary file from an earlier attempt is removed first, so
            // FileMode.Create starts from an empty file.
            string tempPath = destinationPath + TempDownloadExtension;
            SafeDelete(tempPath);

            long downloadedBytes = await DownloadToTempAsync(fileUrl, tempPath, userAgent, reportProgress, cancellationToken).ConfigureAwait(false);
            // Runs only if the download returned normally; any exception from it propagates before
            // this line, leaving the destination unchanged.
            CommitTempFile(tempPath, destinationPath);
            reportProgress?.Invoke(100);
            return downloadedBytes;
        }

        private static async Task<long> DownloadToTempAsync(
            string fileUrl,
            string tempPath,
            string userAgent,
            Action<int> reportProgress,
            CancellationToken cancellationToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fileUrl);
            request.Method = "GET";
            request.UserAgent = userAgent ?? "Launcher/1.0";
            // No limit on getting the response; only individual reads are bounded, by the
            // five-minute ReadWriteTimeout. Cancelling the token aborts the request, so a server
            // that never answers does not hold the download forever.
            request.Timeout = -1;
            request.ReadWriteTimeout = ReadWriteTimeoutMs;
            request.AllowAutoRedirect = true;

            using CancellationTokenRegistration abortOnCancel = cancellationToken.Register(request.Abort);
            using WebResponse response = await request.GetResponseAsync().ConfigureAwait(false);
            using Stream responseStream = response.GetResponseStream();
            if (responseStream == null)
            {
                throw new IOException("Empty response when downloading " + fileUrl);
            }

            // ContentLength is -1 when the server sends no length, and then no intermediate
            // progress is reported.
            long totalBytes = response.ContentLength;
            string dir = Path.GetDirectoryName(tempPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            byte[] buffer = new byte[81920];
            long downloaded = 0;
            DateTime lastProgressReport = DateTime.MinValue;

            int read;
            while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await fileStream.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                downloaded += read;

                // totalBytes > 0 avoids division by zero. The 100 ms gap keeps callbacks to about
                // ten per second however small the reads are.
                if (reportProgress != null && totalBytes > 0 &&
                    (DateTime.UtcNow - lastProgressReport) > TimeSpan.FromMilliseconds(100))
                {
                    // E.g. 5,000,000 of 20,000,000 bytes gives 25. The cap of 99 keeps 100 for
                    // after the commit.
                    int progress = (int)Math.Min(99, (downloaded * 100) / totalBytes);
                    reportProgress(progress);
                    lastProgressReport = DateTime.UtcNow;
                }
            }

            await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            return downloaded;
        }
    }
}
