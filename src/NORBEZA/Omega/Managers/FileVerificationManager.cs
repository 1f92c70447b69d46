/*
 * Checks local files against a manifest of MD5 hashes and sizes, hashing many files at once under
 * a shared SemaphoreSlim that limits concurrency. VerifyFilesAsync starts one task per manifest
 * entry. Each task skips locally managed files, rejects paths that resolve outside the base
 * folder, hashes the file on the thread pool through CalculateMD5, and records failures and
 * progress under a per-call lock. Per-file events and progress events fire from worker threads
 * while the run is in progress, and OnVerificationComplete fires once at the end. VerifySingleFile
 * uses the same hash for one file without the size check.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Manages file verification - MD5 checksum calculation, file integrity checking, and verification status
    /// Optimized for high performance with async operations, semaphores, and parallel processing
    /// </summary>
    public class FileVerificationManager : IDisposable
    {
        // Events
        public event Action<int> OnProgressChanged;
        public event Action<string> OnStatusUpdate;
        public event Action<string> OnFileVerified;
        public event Action<string> OnFileFailed;
        public event Action<bool, int, List<string>> OnVerificationComplete;

        // State
        private readonly LoggingManager _loggingManager;
        /// <summary>
        /// Limits how many manifest entries are processed at once across all VerifyFilesAsync calls
        /// on this instance.
        /// </summary>
        private readonly SemaphoreSlim _verificationSemaphore;
        private bool _disposed;

        public FileVerificationManager(LoggingManager loggingManager, int? maxConcurrency = null)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            // With no explicit limit the count is twice the processor count, e.g. 16 on an 8-core
            // machine. Initial and maximum counts are equal, so every slot starts free. An
            // explicit limit must be positive, because SemaphoreSlim rejects a maximum count of
            // zero or less.
            _verificationSemaphore = new SemaphoreSlim(maxConcurrency ?? (Environment.ProcessorCount * 2), maxConcurrency ?? (Environment.ProcessorCount * 2));
        }

        /// <summary>
        /// Calculate MD5 checksum for a file
        /// </summary>
        public string CalculateMD5(string filePath)
        {
            // Tentar múltiplas vezes com diferentes modos de acesso
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // Each attempt opens the file with a different sharing mode, in case another
                // process holds it in a mode the previous attempt conflicted with. Only
                // IOExceptions whose message matches one of the three phrases are retried. Any
                // other exception is logged and rethrown by the general catch on the first
                // attempt.
                try
                {
                    using (var md5 = MD5.Create())
                    {
                        // Tentar abrir com diferentes permissões de compartilhamento
                        FileShare shareMode;
                        switch (attempt)
                        {
                            case 1:
                                shareMode = FileShare.ReadWrite;
                                break;
                            case 2:
                                shareMode = FileShare.Read;
                                break;
                            default:
                                shareMode = FileShare.ReadWrite | FileShare.Delete; // Máximo compartilhamento
                                break;
                        }

                        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, shareMode, 65536))
                        {
                            byte[] hashBytes = md5.ComputeHash(stream);
                            // Produces a 32-character lowercase hex string, e.g. bytes 0xAB,0x01
                            // become "ab01" after the dashes from BitConverter are removed.
                            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                        }
                    }
                }
                catch (IOException ioEx) when (ioEx.Message.Contains("está sendo usado por outro processo") ||
                                              ioEx.Message.Contains("being used by another process") ||
                                              ioEx.Message.Contains("access denied"))
                {
                    if (attempt < 3)
                    {
                        _loggingManager.LogWarning($"File access attempt {attempt} failed for {filePath}, retrying in 500ms...");
                        // Blocks the calling thread. VerifyFilesAsync calls this method through
                        // Task.Run, so the wait happens on a pool thread.
                        Thread.Sleep(500 * attempt); // Backoff: 500ms, 1s
                        continue;
                    }
                    else
                    {
                        _loggingManager.LogError($"ERROR calculating MD5 for {filePath}: File is locked by another process after 3 attempts", ioEx);
                        // On the third attempt, the still-locked file's exception reaches the
                        // caller after logging.
                        throw; // Re-throw na última tentativa
                    }
                }
                catch (Exception ex)
                {
                    _loggingManager.LogError($"Error calculating MD5 for {filePath}", ex);
                    throw;
                }
            }

            return null; // Should never reach here
        }

        /// <summary>
        /// Determines if a file should be excluded from verification (temp files, logs, etc.)
        /// </summary>
        public bool ShouldSkipFile(string relativePath)
        {
            try
            {
                // Only the last path segment is compared, so a skipped name matches in any folder.
                string fileName = Path.GetFileName(relativePath).ToLowerInvariant();

                // Skip configuration and control files that are managed locally
                if (fileName == "md5checksun.txt" || // Control file (typo)
                    fileName == "md5checksum.txt" ||
                    fileName == "version.json" ||
                    fileName == "data.json" ||
                    fileName == "patcher_config.xml")
                {
                    return true;
                }

                // Skip WebView2 files
                if (fileName.Contains("webview2") || fileName.Contains("webview"))
                {
                    return true;
                }

                // Skip temporary files (by extension: a game file may begin with "temp" or "tmp")
                if (fileName.EndsWith(".tmp"))
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error checking if file should be skipped: {relativePath}", ex);
                // A null path also lands here, because GetFileName(null) returns null and
                // ToLowerInvariant then throws.
                return false; // Safe default - verify if error occurs
            }
        }

        /// <summary>
        /// Verify files using optimized async operations with semaphores and parallel processing
        /// </summary>
        public async Task<(bool allFilesValid, int processedFiles, List<string> failedFiles)> VerifyFilesAsync(
            Dictionary<string, (string md5, long size, string url)> combinedChecksums,
            string localPath,
            string statusText = "Verifying files...",
            CancellationToken cancellationToken = default)
        {
            int processedFiles = 0;
            // Guards allFilesValid, failedFiles and processedFiles, which all tasks of this call
            // share.
            object verificationLock = new object(); // Thread-safe verification
            bool allFilesValid = true;
            List<string> failedFiles = new List<string>();

            try
            {
                // Update status
                if (!string.IsNullOrEmpty(statusText))
                    OnStatusUpdate?.Invoke(statusText);

                // Create verification tasks with semaphore control
                var verificationTasks = combinedChecksums.Select(async kvp =>
                {
                    // The wait is outside the try, so a wait cancelled before a slot is taken
                    // skips the finally and releases nothing.
                    await _verificationSemaphore.WaitAsync(cancellationToken);
                    try
                    {
                        // A cancelled task returns without counting itself, so processedFiles can
                        // end below the entry count.
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        string relativePath = kvp.Key;
                        string expectedMd5 = kvp.Value.md5;
                        // Manifest keys use forward slashes, e.g. "/data/a.pak" becomes
                        // "data\a.pak" under localPath.
                        string localFilePath = Path.Combine(localPath, relativePath.TrimStart('/').Replace("/", "\\"));

                        // An entry with no hash can never match, so it is counted as failed
                        // without touching the disk.
                        if (string.IsNullOrWhiteSpace(expectedMd5))
                        {
                            lock (verificationLock)
                            {
                                allFilesValid = false;
                                failedFiles.Add(relativePath);
                                _loggingManager.LogWarning($"Missing expected MD5 in manifest for: {relativePath}");
                            }

                            OnFileFailed?.Invoke(relativePath);
                            lock (verificationLock)
                            {
                                processedFiles++;
                                // Integer percentage of entries done, e.g. 3 of 8 gives 37. The
                                // event fires inside the lock, so reported values never go
                                // backwards.
                                int totalProgress = combinedChecksums.Count > 0 ? (processedFiles * 100) / combinedChecksums.Count : 0;
                                OnProgressChanged?.Invoke(totalProgress);
                                if (!string.IsNullOrEmpty(statusText))
                                    OnStatusUpdate?.Invoke($"{statusText}|{totalProgress}");
                            }

                            return;
                        }

                        // Skip verification for files that should be excluded
                        if (ShouldSkipFile(relativePath))
                        {
                            // Increment processed files even if skipped
                            lock (verificationLock)
                            {
                                processedFiles++;
                                int totalProgress = combinedChecksums.Count > 0 ? (processedFiles * 100) / combinedChecksums.Count : 0;
                                OnProgressChanged?.Invoke(totalProgress);
                                if (!string.IsNullOrEmpty(statusText))
                                    OnStatusUpdate?.Invoke($"{statusText}|{totalProgress}");
                            }
                            return;
                        }

                        // An entry that resolves outside localPath, e.g. one with ".." segments,
                        // is reported as not found, the same as a missing file.
                        if (IsPathInsideFolder(localFilePath, localPath) && File.Exists(localFilePath))
                        {
                            try
                            {
                                long expectedSize = kvp.Value.size;

                                // Hashing runs on the thread pool so the lock retries in
                                // CalculateMD5 don't block the caller's context.
                                string md5Hash = await Task.Run(() => CalculateMD5(localFilePath), cancellationToken);

                                string normalizedExpected = expectedMd5?.Trim().ToLowerInvariant() ?? "";
                                string normalizedActual = md5Hash?.Trim().ToLowerInvariant() ?? "";

                                // Check the local file size once the MD5 matches
                                bool sizeMatches = true;
                                // Size is read only after the hash matches and only when the
                                // manifest gives a positive size, so an expected size of 0
                                // disables the check.
                                if (normalizedActual.Equals(normalizedExpected, StringComparison.OrdinalIgnoreCase) && expectedSize > 0)
                                {
                                    try
                                    {
                                        var fileInfo = new FileInfo(localFilePath);
                                        long actualSize = fileInfo.Length;
                                        sizeMatches = (actualSize == expectedSize);
                                    }
                                    catch
                                    {
                                        // If the length cannot be read, the file counts as a
                                        // failure instead of passing on the hash alone.
                                        sizeMatches = false;
                                    }
                                }

                                bool md5Matches = normalizedActual.Equals(normalizedExpected, StringComparison.OrdinalIgnoreCase);

                                bool fileValid = md5Matches && sizeMatches;

                                if (!fileValid)
                                {
                                    lock (verificationLock)
                                    {
                                        allFilesValid = false;
                                        failedFiles.Add(relativePath);
                                    }

                                    OnFileFailed?.Invoke(relativePath);
                                }
                                else
                                {
                                    OnFileVerified?.Invoke(relativePath);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Hashing errors and cancellation of the Task.Run both end here,
                                // so they are recorded as file failures and the loop goes on.
                                lock (verificationLock)
                                {
                                    _loggingManager.LogError($"ERROR calculating MD5 for {relativePath}: {ex.Message}", ex);
                                    allFilesValid = false;
                                    failedFiles.Add(relativePath);
                                }
                                OnFileFailed?.Invoke(relativePath);
                            }
                        }
                        else
                        {
                            lock (verificationLock)
                            {
                                allFilesValid = false;
                                failedFiles.Add(relativePath);
                                _loggingManager.LogWarning($"File not found: {relativePath}");
                            }
                            OnFileFailed?.Invoke(relativePath);
                        }

                        // Every path that gets this far counts once, whether it passed or failed.
                        lock (verificationLock)
                        {
                            processedFiles++;
                            int totalProgress = combinedChecksums.Count > 0 ? (processedFiles * 100) / combinedChecksums.Count : 0;
                            OnProgressChanged?.Invoke(totalProgress);
                            if (!string.IsNullOrEmpty(statusText))
                                OnStatusUpdate?.Invoke($"{statusText}|{totalProgress}");
                        }
                    }
                    finally
                    {
                        _verificationSemaphore.Release();
                    }
                }).ToArray();

                // Wait for all verification tasks to complete
                await Task.WhenAll(verificationTasks);

                // Notify verification complete
                OnVerificationComplete?.Invoke(allFilesValid, processedFiles, failedFiles);

                // processedFiles includes skipped and failed entries, not just verified ones.
                return (allFilesValid, processedFiles, failedFiles);
            }
            catch (OperationCanceledException)
            {
                // Re-throw cancellation exceptions
                throw;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error during file verification", ex);
                throw;
            }
        }

        /// <summary>
        /// Checks that a resolved path lies within the given base folder
        /// </summary>
        private static bool IsPathInsideFolder(string filePath, string baseFolder)
        {
            try
            {
                // An empty base folder means the current directory. GetFullPath also resolves ".."
                // segments before the comparison.
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                // The trailing separator stops a sibling folder with the same prefix from
                // matching, e.g. "C:\Game" would otherwise accept "C:\GameOld\x.dat".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }

                return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Invalid path characters or other resolution errors count as outside the folder.
                return false;
            }
        }

        /// <summary>
        /// Verify a single file against checksum
        /// </summary>
        public bool VerifySingleFile(string filePath, string expectedMd5)
        {
            try
            {
                // A missing file returns false without raising OnFileFailed, unlike the mismatch
                // and error cases.
                if (!File.Exists(filePath))
                {
                    _loggingManager.LogWarning($"File not found for verification: {filePath}");
                    return false;
                }

                string actualMd5 = CalculateMD5(filePath);
                // Normalizar ambos os MD5s para comparação (case insensitive)
                string normalizedExpected = expectedMd5?.Trim().ToLowerInvariant() ?? "";
                string normalizedActual = actualMd5?.Trim().ToLowerInvariant() ?? "";

                // Only the hash is compared here; unlike VerifyFilesAsync, size is not checked.
                bool isValid = string.Equals(normalizedExpected, normalizedActual, StringComparison.OrdinalIgnoreCase);

                if (isValid)
                {
                    OnFileVerified?.Invoke(filePath);
                }
                else
                {
                    OnFileFailed?.Invoke(filePath);
                }

                return isValid;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error verifying single file: {filePath}", ex);
                OnFileFailed?.Invoke(filePath);
                return false;
            }
        }

        /// <summary>
        /// Get semaphore statistics for debugging and monitoring
        /// </summary>
        public string GetVerificationStats()
        {
            // CurrentCount is the number of free slots, so it equals the full limit when no
            // verification is running.
            return $"Verification Semaphore: {_verificationSemaphore.CurrentCount} available";
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    _verificationSemaphore?.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
