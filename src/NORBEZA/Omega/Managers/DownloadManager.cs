/*
 * Brings an install folder in line with a server manifest. A run fetches the manifest, either as
 * merged branch manifests or as version.json plus an optional data.json, and ends early when the
 * local manifest state needs no sync. Otherwise it hashes local files, downloads those that fail
 * with capped concurrency, and verifies everything again before saving the new manifest state.
 * Progress reaches callers only through events: one overall bar split into verify, download and
 * final-verify bands, a per-file bar, and status strings. A lock-guarded flag rejects overlapping
 * runs, and a semaphore that lives as long as the instance caps simultaneous file downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NORBEZA.Omega.Models;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;


namespace NORBEZA.Omega.Managers
{
    public partial class DownloadManager : IDisposable
    {
        private readonly LoggingManager _loggingManager;
        private readonly FileVerificationManager _fileVerificationManager;
        private readonly VersionManager _versionManager;
        /// <summary>
        /// Caps how many file downloads run at once, across every run of this instance; sized by
        /// the constructor's maxConcurrency.
        /// </summary>
        private readonly SemaphoreSlim _downloadSemaphore;
        private bool _disposed = false;
        /// <summary>
        /// True while a run of VerifyAndDownloadFilesAsync is active; read and written only under
        /// _downloadLock.
        /// </summary>
        private bool _isDownloadInProgress = false;

        /// <summary>
        /// Attempts per file in DownloadFileWithProgressAsync; with a 750 ms base delay the waits
        /// between attempts are 750 ms and then 1500 ms.
        /// </summary>
        private const int DownloadIoRetries = 3;
        private const int DownloadIoRetryDelayMs = 750;
        /// <summary>
        /// Sent as the User-Agent on the manifest, data.json and file requests made here.
        /// </summary>
        private const string DownloadUserAgent = "Launcher/1.0";

        // Unified progress bar: verify (0-45%), download (45-90%), final verify (90-100%)
        private const int ProgressVerifyWeight = 45;
        private const int ProgressDownloadWeight = 45; // 45 + 45 + 10 = 100
        private const int ProgressFinalVerifyWeight = 10;

        /// <summary>
        /// Overall progress from 0 to 100, spread over the three weighted bands above.
        /// </summary>
        public event System.Action<int> OnProgressChanged;
        public event System.Action<int> OnCurrentFileProgressChanged;
        /// <summary>
        /// Receives both short keys such as "verifying_files" and full English error sentences,
        /// plus the pipe-separated download_progress_format string, so listeners must handle all
        /// three.
        /// </summary>
        public event System.Action<string> OnStatusUpdate;
        public event System.Action<string> OnFileDownloaded;
        public event System.Action<string> OnFileFailed;
        public event System.Action<bool> OnDownloadComplete;
        /// <summary>
        /// Raised with true at the start of a run and with false from the run's finally block,
        /// which includes runs that fail.
        /// </summary>
        public event System.Action<bool> OnDownloadStarted;
        public event System.Action<string> OnDownloadServerError;
        public event System.Action<string> OnInsufficientDiskSpace;

        /// <summary>
        /// Guards _isDownloadInProgress so the check-and-set at the start of a run cannot
        /// interleave between threads.
        /// </summary>
        private readonly object _downloadLock = new object();

        public DownloadManager(LoggingManager loggingManager, FileVerificationManager fileVerificationManager, VersionManager versionManager, int maxConcurrency = 5)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _fileVerificationManager = fileVerificationManager ?? throw new ArgumentNullException(nameof(fileVerificationManager));
            _versionManager = versionManager ?? throw new ArgumentNullException(nameof(versionManager));
            // The same value is used for the initial and the maximum count, so all slots start
            // free; a value of zero or less makes the SemaphoreSlim constructor throw.
            _downloadSemaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency);
        }

        public bool IsDownloadInProgress
        {
            get
            {
                lock (_downloadLock)
                {
                    return _isDownloadInProgress;
                }
            }
        }

        /// <summary>
        /// Resolves version.json from the branch CDN and verifies/downloads only files listed in that manifest.
        /// </summary>
        public async Task VerifyAndDownloadFilesAsync(string manifestUrl, string localPath, string branchServerUrl, string serverVersion, BranchConfig branchConfig = null, bool forceVerify = false, bool enableLogging = false)
        {
            // A rejected call returns before the try below, so its return does not reach the
            // finally that clears the flag, and the active run keeps ownership of it.
            lock (_downloadLock)
            {
                if (_isDownloadInProgress)
                {
                    OnStatusUpdate?.Invoke("error_update_already_in_progress");
                    OnDownloadComplete?.Invoke(false);
                    return;
                }
                _isDownloadInProgress = true;
            }

            string logFilePath = Path.Combine(localPath, "updater.log");
            StreamWriter logWriter = null;
            try
            {
                OnDownloadStarted?.Invoke(true);
                if (enableLogging)
                {
                    // Overwrites any updater.log left by an earlier run instead of appending.
                    logWriter = new StreamWriter(logFilePath, false);
                    logWriter.WriteLine($"Update Process Started: {DateTime.Now}");
                    logWriter.WriteLine("Server Version: " + serverVersion);
                    logWriter.WriteLine("Local Path: " + localPath);
                    logWriter.WriteLine(new string('-', 50));
                }

                OnStatusUpdate?.Invoke("checking_updates");
                OnProgressChanged?.Invoke(0);
                OnCurrentFileProgressChanged?.Invoke(0);

                // Runs before any fetch, so it happens even when the manifest later turns out to
                // be unreachable.
                _versionManager.EnsureLocalVersionJson();

                string serverJsonContent = null;
                BranchManifest serverManifest;
                try
                {
                    // With a branch config, both branch manifests come from one merged fetch;
                    // without one, version.json is fetched from manifestUrl and data.json is
                    // derived from that URL.
                    if (branchConfig != null)
                    {
                        // Up to three fetch attempts, with waits of 2000 ms and then 4000 ms
                        // between them.
                        MergedBranchManifestResult merged = await RetryPolicy(
                            () => DownloadConfigManager.FetchAndMergeBranchManifestAsync(branchConfig), retries: 3, delayMilliseconds: 2000).ConfigureAwait(false);
                        if (!merged.ManifestAvailable)
                        {
                            // FetchError is preferred when present; the fixed text is used only
                            // when it is null.
                            string notFoundMsg = merged.FetchError ?? "Branch manifests (version.json / data.json) not found on CDN. Publish the branch from Branch Manager.";
                            _loggingManager.LogError(notFoundMsg);
                            logWriter?.WriteLine("ERROR: " + notFoundMsg);
                            OnStatusUpdate?.Invoke("error_branch_manifest_not_found");
                            OnDownloadComplete?.Invoke(false);
                            return;
                        }

                        serverManifest = merged.Manifest;
                        serverJsonContent = merged.VersionJsonRaw ?? merged.DataJsonRaw;
                        logWriter?.WriteLine("Merged version.json + data.json from branch CDN.");
                    }
                    else
                    {
                        serverJsonContent = await RetryPolicy(async () =>
                        {
                            using (WebClient webClient = new WebClient())
                            {
                                webClient.Headers.Add("User-Agent", DownloadUserAgent);
                                return await webClient.DownloadStringTaskAsync(manifestUrl).ConfigureAwait(false);
                            }
                        }, retries: 3, delayMilliseconds: 2000).ConfigureAwait(false);

                        serverManifest = BranchManifestParser.Parse(serverJsonContent);

                        string dataJsonUrl = DownloadConfigManager.ResolveDataJsonUrlFromVersionJsonUrl(manifestUrl);
                        if (!string.IsNullOrWhiteSpace(dataJsonUrl))
                        {
                            try
                            {
                                // Two attempts with a 1000 ms wait, so a 404 is retried once
                                // before the filter below treats it as an optional missing file.
                                string dataJsonContent = await RetryPolicy(async () =>
                                {
                                    using (WebClient webClient = new WebClient())
                                    {
                                        webClient.Headers.Add("User-Agent", DownloadUserAgent);
                                        webClient.Encoding = System.Text.Encoding.UTF8;
                                        return await webClient.DownloadStringTaskAsync(dataJsonUrl).ConfigureAwait(false);
                                    }
                                }, retries: 2, delayMilliseconds: 1000).ConfigureAwait(false);

                                BranchManifestParser.ApplyDataJson(serverManifest, BranchManifestParser.Parse(dataJsonContent));
                                logWriter?.WriteLine("data.json metadata merged.");
                            }
                            catch (WebException webEx) when (webEx.Response is HttpWebResponse dataResp && dataResp.StatusCode == HttpStatusCode.NotFound)
                            {
                                logWriter?.WriteLine("data.json not found (optional); using version.json only.");
                            }
                        }
                    }

                    // Without forceVerify a run skips hashing entirely when NeedsManifestSync
                    // reports no change; forceVerify (repair) always hashes every listed file.
                    if (!forceVerify)
                    {
                        BranchManifest localManifest = _versionManager.LoadLocalManifest();
                        bool needsSync = VersionManager.NeedsManifestSync(serverManifest, localManifest, false);
                        if (!needsSync)
                        {
                            logWriter?.WriteLine("Fast path: version and versionCode match — skipping MD5 verify.");
                            // The fast path saves the server manifest state and reports 100%
                            // without checking any file on disk.
                            _versionManager.SaveLocalManifestState(serverManifest);
                            OnProgressChanged?.Invoke(100);
                            OnCurrentFileProgressChanged?.Invoke(100);
                            OnStatusUpdate?.Invoke("game_ready_to_play");
                            OnDownloadComplete?.Invoke(true);
                            return;
                        }
                    }
                    else
                    {
                        logWriter?.WriteLine("Repair: comparing on-disk MD5 to server manifest (no version fast-path).");
                        OnStatusUpdate?.Invoke("verifying_files");
                    }

                    // A version from the fetched manifest replaces the caller's serverVersion,
                    // which matters for the "0.0" check after the final verify.
                    if (!string.IsNullOrWhiteSpace(serverManifest?.Version))
                    {
                        serverVersion = serverManifest.Version;
                    }
                }
                catch (Exception fetchEx)
                {
                    string errorMessage = $"Failed to retrieve version.json manifest: {fetchEx.Message}. Your connection has been blocked, try using a VPN.";
                    _loggingManager.LogError(errorMessage, fetchEx);
                    logWriter?.WriteLine($"ERROR: Failed to retrieve version.json: {fetchEx.Message}");
                    OnStatusUpdate?.Invoke(errorMessage);
                    OnDownloadComplete?.Invoke(false);
                    return;
                }

                // Maps each manifest file to its expected hash, size and download URL, with URLs
                // built from branchServerUrl; both verify passes and the download list read from
                // this one dictionary.
                Dictionary<string, (string md5, long size, string url)> combinedChecksums =
                    BranchManifestParser.ToChecksumDictionary(serverManifest, branchServerUrl);

                logWriter?.WriteLine($"Total files in manifest: {combinedChecksums.Count}");

                // An empty manifest fails only a repair; a normal run with no files goes on and
                // ends with nothing to download.
                if (forceVerify && combinedChecksums.Count == 0)
                {
                    string emptyManifestMsg = "Repair failed: server manifest has no files to verify. Publish version.json from Branch Manager.";
                    _loggingManager.LogError(emptyManifestMsg);
                    logWriter?.WriteLine("ERROR: " + emptyManifestMsg);
                    OnStatusUpdate?.Invoke("error_branch_manifest_not_found");
                    OnDownloadComplete?.Invoke(false);
                    return;
                }

                // Scales the verifier's 0-100 into the first band; for example, 50% gives (int)(50
                // * 45 / 100.0) = 22.
                Action<int> verifyProgressHandler = (percent) =>
                {
                    int verifyPercent = (int)(percent * ProgressVerifyWeight / 100.0);
                    OnProgressChanged?.Invoke(Math.Min(ProgressVerifyWeight, verifyPercent));
                };

                var verifyResult = await VerifyFilesWithProgressAsync(combinedChecksums, localPath, verifyProgressHandler).ConfigureAwait(false);

                // Pins the bar at the end of the verify band whatever the last handler call
                // reported.
                OnProgressChanged?.Invoke(ProgressVerifyWeight);

                // Rebuild file list from the files that failed verification
                List<(string filename, string md5, long size, string url)> filesToDownload =
                    new List<(string filename, string md5, long size, string url)>();

                // Names the verifier reports that are not keys in the dictionary are dropped,
                // since there would be no URL to fetch them from.
                foreach (string file in verifyResult.failedFiles)
                {
                    if (combinedChecksums.TryGetValue(file, out var entry))
                    {
                        filesToDownload.Add((file, entry.md5, entry.size, entry.url));
                        logWriter?.WriteLine($"MISSING/OUTDATED: {file} - Will be downloaded.");
                    }
                }

                // Deduplicate by filename (keep first url/md5/size)
                filesToDownload = filesToDownload
                    .GroupBy(f => f.filename.Replace('\\', '/').TrimStart('/'), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                logWriter?.WriteLine($"Total Files to Download: {filesToDownload.Count}");

                // Files with an unknown size are counted at a fallback size inside
                // EstimateDownloadBytes, so this is an estimate and not an exact total.
                long totalDownloadBytes = EstimateDownloadBytes(filesToDownload);
                // The disk check runs only when something needs downloading, so a run with nothing
                // to fetch never fails on space.
                if (filesToDownload.Count > 0 && !HasEnoughDiskSpace(localPath, totalDownloadBytes, logWriter, out long diskRequiredBytes, out long diskAvailableBytes))
                {
                    ReportInsufficientDiskSpace(localPath, diskRequiredBytes, diskAvailableBytes);
                    OnDownloadComplete?.Invoke(false);
                    return;
                }

                int totalFiles = filesToDownload.Count;
                if (totalFiles == 0)
                {
                    // Nothing to download; mark the download band complete.
                    OnProgressChanged?.Invoke(ProgressVerifyWeight + ProgressDownloadWeight);
                    OnCurrentFileProgressChanged?.Invoke(100);
                }

                // These counters and fileProgress are shared by the timer callback and every
                // download task, so each read or write happens under progressLock.
                int completedDownloads = 0;
                int activeDownloads = 0;
                long totalBytesDownloaded = 0;
                DateTime downloadStartTime = DateTime.Now;
                object progressLock = new object();
                // Per-file percentages keyed by the raw manifest filename; the current-file bar
                // shows the highest value among files still in progress.
                Dictionary<string, int> fileProgress = new Dictionary<string, int>();

                // A pool-thread timer: after ConfigureAwait(false) above this may run on a thread
                // with no message loop, where a Forms timer would never tick. Progress is also
                // reported from each task's finally block.
                System.Timers.Timer speedUpdateTimer = new System.Timers.Timer();
                speedUpdateTimer.Interval = 500;
                // Ticks on a pool thread, so these events can be raised off the UI thread, and
                // handlers must marshal to it themselves.
                speedUpdateTimer.Elapsed += (s, e) =>
                {
                    lock (progressLock)
                    {
                        // Reports nothing while no task is inside its download section, for
                        // example when every task is still waiting on the semaphore.
                        if (activeDownloads > 0)
                        {
                            TimeSpan elapsed = DateTime.Now - downloadStartTime;
                            // Average speed over the whole run so far, not the current rate.
                            double speed = elapsed.TotalSeconds > 0 ? totalBytesDownloaded / elapsed.TotalSeconds : 0;

                            string speedString = GetReadableSpeed(speed);

                            // Counts finished tasks, failed ones included; for example 3 of 8
                            // gives 37%, shown as 45 + 16 = 61 overall.
                            int downloadPercent = totalFiles > 0 ? (completedDownloads * 100) / totalFiles : 100;
                            OnProgressChanged?.Invoke(ToOverallDownloadProgress(downloadPercent));

                            int maxFileProgress = 0;
                            if (fileProgress.Count > 0)
                                maxFileProgress = fileProgress.Values.Max();

                            OnCurrentFileProgressChanged?.Invoke(maxFileProgress);

                            SendDownloadProgressUpdate(speedString, completedDownloads, totalFiles);
                        }
                    }
                };
                speedUpdateTimer.Start();

                // Tasks are created eagerly by ToArray, so all of them start at once and queue on
                // the semaphore for a download slot.
                var downloadTasks = filesToDownload.Select(async file =>
                {
                    // Taken outside the try so the finally releases only a slot that was actually
                    // acquired.
                    await _downloadSemaphore.WaitAsync();
                    string key = file.filename;
                    try
                    {
                        // Manifest names use forward slashes and may start with '/'; both are
                        // adjusted here before joining the name to the install folder.
                        string localFilePath = Path.Combine(localPath, file.filename.TrimStart('/').Replace("/", "\\"));
                        // Rejects names such as "../x" that resolve outside the install folder;
                        // this throw is outside the inner try, so OnFileFailed is not raised for
                        // it, though the task still faults.
                        if (!IsPathInsideFolder(localPath, localFilePath))
                        {
                            throw new InvalidDataException($"Manifest entry '{file.filename}' resolves outside the install folder.");
                        }
                        string directory = Path.GetDirectoryName(localFilePath);
                        Directory.CreateDirectory(directory);

                        lock (progressLock)
                        {
                            activeDownloads++;

                            TimeSpan elapsed = DateTime.Now - downloadStartTime;
                            double speed = elapsed.TotalSeconds > 0 ? totalBytesDownloaded / elapsed.TotalSeconds : 0;
                            string speedString = GetReadableSpeed(speed);

                            SendDownloadProgressUpdate(speedString, completedDownloads, totalFiles);
                        }

                        try
                        {
                            _loggingManager.LogInfo("Downloading the file: " + file.filename);
                            // The returned count is taken after the whole file finishes, so the
                            // speed figure rises in steps as files complete rather than during a
                            // download.
                            long bytesDownloaded = await DownloadFileWithProgressAsync(
                                 file.url,
                                 localFilePath,
                                 file.size,
                                 progressLock,
                                 fileProgress,
                                 key);

                            lock (progressLock)
                            {
                                totalBytesDownloaded += bytesDownloaded;
                            }

                            lock (progressLock)
                                logWriter?.WriteLine($"DOWNLOADED: {file.filename}");
                            OnFileDownloaded?.Invoke(file.filename);
                        }
                        catch (Exception ex)
                        {
                            _loggingManager.LogError($"Failed to download {file.filename} to {localFilePath}", ex);
                            lock (progressLock)
                                logWriter?.WriteLine($"ERROR: Failed to download {file.filename}: {ex.Message}");
                            OnFileFailed?.Invoke(file.filename);
                            // Rethrowing faults this task so Task.WhenAll below fails the run
                            // after every other task has finished.
                            throw;
                        }
                    }
                    finally
                    {
                        _downloadSemaphore.Release();

                        // Runs for successful and failed tasks alike, so completedDownloads
                        // reaches totalFiles once every task has ended, whatever the outcome.
                        lock (progressLock)
                        {
                            activeDownloads--;
                            completedDownloads++;

                            if (fileProgress.ContainsKey(key))
                            {
                                fileProgress.Remove(key);
                            }

                            int downloadPercent = totalFiles > 0 ? (completedDownloads * 100) / totalFiles : 100;
                            OnProgressChanged?.Invoke(ToOverallDownloadProgress(downloadPercent));

                            if (completedDownloads < totalFiles)
                            {
                                TimeSpan elapsed = DateTime.Now - downloadStartTime;
                                double speed = elapsed.TotalSeconds > 0 ? totalBytesDownloaded / elapsed.TotalSeconds : 0;
                                string speedString = GetReadableSpeed(speed);

                                int maxFileProgress = 0;
                                if (fileProgress.Count > 0)
                                    maxFileProgress = fileProgress.Values.Max();

                                OnCurrentFileProgressChanged?.Invoke(maxFileProgress);

                                SendDownloadProgressUpdate(speedString, completedDownloads, totalFiles);
                            }
                            else
                            {
                                // Raised by whichever task finishes last, success or failure.
                                OnCurrentFileProgressChanged?.Invoke(100);
                                OnStatusUpdate?.Invoke("download_completed");
                            }
                        }
                    }
                }).ToArray();

                bool allDownloadsSuccessful = true;
                try
                {
                    // Waits for every task; awaiting rethrows only one of the faulted tasks'
                    // exceptions, and that one is what the disk-full check inspects.
                    await Task.WhenAll(downloadTasks);
                    logWriter?.WriteLine("All downloads completed successfully.");
                }
                catch (Exception ex)
                {
                    logWriter?.WriteLine($"Some downloads failed: {ex.Message}");
                    allDownloadsSuccessful = false;
                    if (ContainsDiskFullException(ex))
                    {
                        // Recomputes the requirement as the earlier estimate plus the safety
                        // buffer; when free space cannot be read, it is reported as zero.
                        long requiredFreeBytes = totalDownloadBytes + DiskSpaceHelper.DownloadSafetyBufferBytes;
                        if (!DiskSpaceHelper.TryGetAvailableFreeSpace(localPath, out long availableFreeBytes, out _))
                            availableFreeBytes = 0;
                        ReportInsufficientDiskSpace(localPath, requiredFreeBytes, availableFreeBytes);
                    }
                    else
                    {
                        OnStatusUpdate?.Invoke("download_failed");
                    }
                    OnDownloadComplete?.Invoke(false);
                    return;
                }
                finally
                {
                    // Runs on the failure return above as well, so the timer never outlives the
                    // download phase.
                    speedUpdateTimer.Stop();
                    speedUpdateTimer.Dispose();
                }

                if (!allDownloadsSuccessful)
                    return;

                logWriter?.WriteLine("Download completed. Verifying all files...");
                OnStatusUpdate?.Invoke("verifying_files");

                await Task.Delay(1000).ConfigureAwait(false);

                // Moves the bar to the start of the final verify band, 90%.
                OnProgressChanged?.Invoke(ProgressVerifyWeight + ProgressDownloadWeight);
                OnCurrentFileProgressChanged?.Invoke(0);

                // Maps the verifier's 0-100 onto 90-100; for example, 50% gives min(10, 5) = 5,
                // shown as 95.
                Action<int> finalVerifyProgressHandler = (percent) =>
                {
                    int verifyPercent = Math.Min(ProgressFinalVerifyWeight, (int)(percent * ProgressFinalVerifyWeight / 100.0));
                    int overallPercent = (ProgressVerifyWeight + ProgressDownloadWeight) + verifyPercent;
                    OnProgressChanged?.Invoke(Math.Min(100, overallPercent));
                };

                // Checks every manifest file again, not only those just downloaded, so files
                // broken while downloading are also caught.
                verifyResult = await VerifyFilesWithProgressAsync(combinedChecksums, localPath, finalVerifyProgressHandler).ConfigureAwait(false);

                bool finalAllFilesValid = verifyResult.allFilesValid;
                int finalProcessedFiles = verifyResult.processedFiles;

                OnCurrentFileProgressChanged?.Invoke(100);

                // An empty version or "0.0" counts as unknown and leads to a separate fetch of the
                // server version below.
                if (!string.IsNullOrEmpty(serverVersion) && !string.Equals(serverVersion, "0.0", StringComparison.OrdinalIgnoreCase))
                {
                    // Success needs every file valid and the processed count equal to the manifest
                    // size; either shortfall is reported as a failed verification.
                    if (finalAllFilesValid && finalProcessedFiles == combinedChecksums.Count)
                    {
                        logWriter?.WriteLine("Verification PASSED: All files are correct.");
                        _versionManager.SaveLocalManifestState(serverManifest);
                        _versionManager.UpdateStatus("game_ready_to_play");

                        OnProgressChanged?.Invoke(100);
                        OnCurrentFileProgressChanged?.Invoke(100);
                        OnStatusUpdate?.Invoke("game_ready_to_play");
                        // Runs only on this success path, after the new manifest state has been
                        // saved.
                        TryDeleteLegacyManifestFiles(localPath, logWriter);
                        OnDownloadComplete?.Invoke(true);
                    }
                    else
                    {
                        // Every task has finished by this point, so this holds whenever at least
                        // one file was queued, and the local version advances even though
                        // verification failed.
                        if (totalFiles > 0 && completedDownloads == totalFiles)
                        {
                            _versionManager.UpdateLocalVersion(serverVersion);
                            logWriter?.WriteLine($"Version updated to {serverVersion} after download completion.");
                        }
                        _versionManager.UpdateStatus("file_verification_failed");
                        OnDownloadComplete?.Invoke(false);
                    }
                }
                else
                {
                    logWriter?.WriteLine("Warning: Invalid server version provided, attempting to fetch from server...");
                    try
                    {
                        // Only this branch records the version through UpdateLocalVersion; it does
                        // not save the manifest state the way the branch above does.
                        var (fetchedVersion, fetchedManifest) = await _versionManager.FetchServerManifestAsync().ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(fetchedVersion) && fetchedVersion != "0.0")
                        {
                            if (finalAllFilesValid && finalProcessedFiles == combinedChecksums.Count)
                            {
                                _versionManager.UpdateLocalVersion(fetchedVersion);
                                logWriter?.WriteLine($"Version updated to {fetchedVersion} (fetched from server).");
                                OnStatusUpdate?.Invoke("game_ready_to_play");
                                OnDownloadComplete?.Invoke(true);
                            }
                            else
                            {
                                _versionManager.UpdateStatus("file_verification_failed");
                                OnDownloadComplete?.Invoke(false);
                            }
                        }
                        else
                        {
                            // With no usable server version the local version is left as it is,
                            // but valid files still count as a successful run.
                            logWriter?.WriteLine("ERROR: Could not fetch valid server version. Version not updated.");
                            if (finalAllFilesValid && finalProcessedFiles == combinedChecksums.Count)
                            {
                                OnStatusUpdate?.Invoke("game_ready_to_play");
                                OnDownloadComplete?.Invoke(true);
                            }
                            else
                            {
                                _versionManager.UpdateStatus("file_verification_failed");
                                OnDownloadComplete?.Invoke(false);
                            }
                        }
                    }
                    catch (Exception fetchEx)
                    {
                        logWriter?.WriteLine($"ERROR: Failed to fetch server version: {fetchEx.Message}");
                        if (finalAllFilesValid && finalProcessedFiles == combinedChecksums.Count)
                        {
                            OnStatusUpdate?.Invoke("game_ready_to_play");
                            OnDownloadComplete?.Invoke(true);
                        }
                        else
                        {
                            _versionManager.UpdateStatus("file_verification_failed");
                            OnDownloadComplete?.Invoke(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled above, such as an updater.log that cannot be opened
                // or a verifier failure.
                string errorMessage = $"Error during file verification: {ex.Message}";
                _loggingManager.LogError(errorMessage, ex);
                logWriter?.WriteLine($"ERROR: {ex.Message}");
                OnStatusUpdate?.Invoke(errorMessage);
                OnDownloadComplete?.Invoke(false);
            }
            finally
            {
                // Runs on every path after the flag was set, including the early returns, so the
                // log is closed and the flag cleared before the next run can start.
                logWriter?.Close();
                OnDownloadStarted?.Invoke(false);
                
                lock (_downloadLock)
                {
                    _isDownloadInProgress = false;
                }
            }
        }

        /// <summary>
        /// Runs the shared verifier with a progress handler attached for this call only: it is
        /// detached even when VerifyFilesAsync throws.
        /// </summary>
        private async Task<(bool allFilesValid, int processedFiles, List<string> failedFiles)> VerifyFilesWithProgressAsync(
            Dictionary<string, (string md5, long size, string url)> combinedChecksums, string localPath, Action<int> progressHandler)
        {
            // The verifier is shared, so the handler is attached only for this call and then
            // removed to keep it from receiving progress from later calls.
            _fileVerificationManager.OnProgressChanged += progressHandler;
            try
            {
                return await _fileVerificationManager.VerifyFilesAsync(
                        combinedChecksums,
                        localPath,
                        statusText: "verifying_files").ConfigureAwait(false);
            }
            finally
            {
                _fileVerificationManager.OnProgressChanged -= progressHandler;
            }
        }

        /// <summary>
        /// Makes exactly `retries` attempts when retries is positive: failures are caught only
        /// while i &lt; retries - 1, so the last attempt's exception reaches the caller; with
        /// retries 3 and delay 2000 the waits are 2000 ms then 4000 ms. The call after the loop
        /// runs only when retries is zero or less.
        /// </summary>
        private async Task<T> RetryPolicy<T>(Func<Task<T>> action, int retries, int delayMilliseconds)
        {
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    return await action();
                }
                catch when (i < retries - 1)
                {
                    await Task.Delay(delayMilliseconds);
                    // Doubles the wait after each failure, for exponential backoff.
                    delayMilliseconds *= 2; 
                }
            }
            return await action(); 
        }

        /// <summary>
        /// Downloads one file with up to DownloadIoRetries attempts and returns the byte count of
        /// the successful attempt; its percentages go into fileProgress under the caller's
        /// progressLock.
        /// </summary>
        private async Task<long> DownloadFileWithProgressAsync(
            string fileUrl,
            string destinationPath,
            long fileSize,
            object progressLock,
            Dictionary<string, int> fileProgress,
            string fileKey)
        {
            long totalBytesRead = 0;
            string directory = System.IO.Path.GetDirectoryName(destinationPath);
            Directory.CreateDirectory(directory);

            Exception lastIoException = null;
            for (int attempt = 1; attempt <= DownloadIoRetries; attempt++)
            {
                // Reset on each attempt so a failed partial attempt's count is never returned.
                totalBytesRead = 0;
                try
                {
                    Action<int> progressAction = (percent) =>
                    {
                        lock (progressLock)
                        {
                            fileProgress[fileKey] = percent;
                        }
                    };

                    totalBytesRead = await FileDownloadHelper.DownloadToFileAsync(fileUrl, destinationPath, DownloadUserAgent, progressAction)
                             .ConfigureAwait(false);

                    lastIoException = null;
                    break;
                }
                catch (Exception ex) when (attempt < DownloadIoRetries && !ContainsDiskFullException(ex))
                {
                    lastIoException = ex;
                    _loggingManager?.LogWarning(
                        $"Download IO attempt {attempt}/{DownloadIoRetries} failed for {fileKey}: {ex.Message}");
                    try
                    {
                        // Removes the partial file before the next attempt; a failure to delete is
                        // ignored so the retry still happens.
                        if (File.Exists(destinationPath))
                            File.Delete(destinationPath);
                    }
                    catch { }

                    // Linear backoff: 750 ms after the first failure and 1500 ms after the second.
                    await Task.Delay(DownloadIoRetryDelayMs * attempt).ConfigureAwait(false);
                }
            }

            if (lastIoException != null)
                throw lastIoException;

            return totalBytesRead;
        }
        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the largest unit is reached; for
        /// example 1,572,864 B/s becomes 1536 and then 1.5, shown as "1.50 MB/s".
        /// </summary>
        private string GetReadableSpeed(double speedInBytesPerSecond)
        {
            string[] sizeSuffixes = { "B/s", "KB/s", "MB/s", "GB/s" };
            int sizeSuffixIndex = 0;
            
            while (speedInBytesPerSecond >= 1024 && sizeSuffixIndex < sizeSuffixes.Length - 1)
            {
                speedInBytesPerSecond /= 1024;
                sizeSuffixIndex++;
            }

            return $"{speedInBytesPerSecond:0.00} {sizeSuffixes[sizeSuffixIndex]}";
        }

        private void SendDownloadProgressUpdate(string speed, int completed, int total)
        {
            // Sends a pipe-separated key, speed, finished count and total, for listeners to split
            // and format.
            OnStatusUpdate?.Invoke($"download_progress_format|{speed}|{completed}|{total}");
        }

        /// <summary>
        /// Sums declared sizes and counts each file with a size of zero or less as 10 MiB; for
        /// example 5,000 bytes plus one unsized file gives 5,000 + 10,485,760 = 10,490,760.
        /// </summary>
        private static long EstimateDownloadBytes(IReadOnlyList<(string filename, string md5, long size, string url)> filesToDownload)
        {
            long total = 0;
            const long fallbackFileSize = 10L * 1024L * 1024L;

            foreach (var file in filesToDownload)
            {
                total += file.size > 0 ? file.size : fallbackFileSize;
            }

            return total;
        }

        private bool HasEnoughDiskSpace(
            string localPath,
            long totalDownloadBytes,
            StreamWriter logWriter,
            out long requiredBytes,
            out long availableBytes)
        {
            // The requirement is the estimate plus the helper's safety buffer; the same sum is
            // used again when a disk-full error ends the downloads.
            requiredBytes = totalDownloadBytes + DiskSpaceHelper.DownloadSafetyBufferBytes;
            availableBytes = 0;

            // When free space cannot be read, the check passes with a warning rather than blocking
            // the update.
            if (!DiskSpaceHelper.TryGetAvailableFreeSpace(localPath, out availableBytes, out string rootPath))
            {
                _loggingManager.LogWarning("Could not determine free disk space; continuing with download.");
                logWriter?.WriteLine("WARNING: Could not determine free disk space; continuing with download.");
                return true;
            }

            if (availableBytes >= requiredBytes)
                return true;

            _loggingManager.LogError(
                $"Insufficient disk space on {rootPath}: need {DiskSpaceHelper.FormatBytes(requiredBytes)}, " +
                $"available {DiskSpaceHelper.FormatBytes(availableBytes)}.");
            logWriter?.WriteLine(
                $"ERROR: Insufficient disk space on {rootPath}. Need {DiskSpaceHelper.FormatBytes(requiredBytes)}, " +
                $"available {DiskSpaceHelper.FormatBytes(availableBytes)}.");
            return false;
        }

        private void ReportInsufficientDiskSpace(string localPath, long requiredBytes, long availableBytes)
        {
            // Sends the same message to the general status stream and to the disk-space event.
            string statusMessage = DiskSpaceHelper.BuildInsufficientSpaceStatus(localPath, requiredBytes, availableBytes);
            OnStatusUpdate?.Invoke(statusMessage);
            OnInsufficientDiskSpace?.Invoke(statusMessage);
        }

        /// <summary>
        /// Unwraps nested AggregateExceptions with Flatten and reports true if any inner exception
        /// is a disk-full one; a null exception gives false.
        /// </summary>
        private static bool ContainsDiskFullException(Exception ex)
        {
            if (ex == null)
                return false;

            if (ex is AggregateException aggregate)
            {
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    if (DiskSpaceHelper.IsDiskFullException(inner))
                        return true;
                }

                return false;
            }

            return DiskSpaceHelper.IsDiskFullException(ex);
        }

        /// <summary>
        /// Reports how many download slots are free right now.
        /// </summary>
        public string GetDownloadStats()
        {
            return $"Download Semaphore: {_downloadSemaphore.CurrentCount} available";
        }

        /// <summary>
        /// Removes two files from the install folder after a verified update; the first failure
        /// stops the remaining deletion and is written only to updater.log.
        /// </summary>
        private static void TryDeleteLegacyManifestFiles(string localPath, StreamWriter logWriter)
        {
            try
            {
                string legacyManifest = Path.Combine(localPath, "MD5Checksun.txt");
                if (File.Exists(legacyManifest))
                {
                    File.Delete(legacyManifest);
                    logWriter?.WriteLine("Deleted legacy MD5Checksun.txt.");
                }

                string legacyConfig = Path.Combine(localPath, "patcher_config.xml");
                if (File.Exists(legacyConfig))
                {
                    File.Delete(legacyConfig);
                    logWriter?.WriteLine("Deleted legacy patcher_config.xml.");
                }
            }
            catch (Exception cleanupEx)
            {
                logWriter?.WriteLine($"ERROR: Failed to delete legacy manifest files: {cleanupEx.Message}");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Safe to call more than once; the semaphore is disposed only on the explicit Dispose
        /// path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _downloadSemaphore?.Dispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Compares full paths after normalization, so "..", mixed separators and relative parts
        /// are resolved first; an empty base stands for the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string basePath, string candidatePath)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            // The trailing separator stops a sibling such as "C:\GameX\a" from matching a base of
            // "C:\Game".
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                baseFull += Path.DirectorySeparatorChar;
            string candidateFull = Path.GetFullPath(candidatePath);
            // Case-insensitive, so paths that differ only in letter case count as inside the
            // folder.
            return candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps download completion onto the 45-90 band; for example 50% gives 45 + min(45, 22) =
        /// 67, and 100% gives 90.
        /// </summary>
        private static int ToOverallDownloadProgress(int downloadPercent)
        {
            return ProgressVerifyWeight + Math.Min(ProgressDownloadWeight, (int)(downloadPercent * ProgressDownloadWeight / 100.0));
        }
    }
}
