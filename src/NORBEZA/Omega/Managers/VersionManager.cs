/*
 * Keeps a local version.json manifest, by default in the application's base directory, and
 * compares it with a merged branch manifest obtained through DownloadConfigManager to decide
 * whether a file sync is needed. Local reads go through EnsureLocalVersionJson, which creates a
 * default manifest when the file is missing and rewrites an older key layout in place. All writes
 * go through a temp-file swap. SetBranchConfig must be called before any server check; without it
 * the checks fall back to the local version or report an error status. CheckForUpdatesAsync drives
 * the normal flow, reporting status keys through OnStatusUpdate and passing download details to
 * OnDownloadRequired when a sync is needed.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using NORBEZA.Omega.Models;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Manages version comparison and update checking for the launcher
    /// </summary>
    public class VersionManager
    {
        private readonly LoggingManager _loggingManager;
        private readonly LanguageManager _languageManager;
        private readonly string _configFilePath;
        /// <summary>
        /// Null until SetBranchConfig is called. FetchServerManifestAsync, GetLatestServerVersion
        /// and CheckForUpdatesAsync each check it first and fall back to local data or an error
        /// status when it is missing.
        /// </summary>
        private BranchConfig _branchConfig;

        public event Action<string> OnVersionChecked;
        public event Action<string> OnUpdateAvailable;
        public event Action<string> OnVersionUpdated;
        public event Action<string> OnStatusUpdate;
        /// <summary>
        /// Arguments, in order: manifest URL, local install folder, base download URL and target
        /// server version.
        /// </summary>
        public event Action<string, string, string, string> OnDownloadRequired;

        /// <summary>
        /// Initializes a new instance of the VersionManager class
        /// </summary>
        public VersionManager(LoggingManager loggingManager, LanguageManager languageManager, string configFilePath = null)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _languageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
            // Without an explicit path, the file is version.json in the application's base
            // directory.
            _configFilePath = configFilePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
        }

        public string ConfigFilePath => _configFilePath;

        /// <summary>
        /// Returns true only when this call created the file. An existing file goes through the
        /// legacy check and returns false even if it was rewritten. Any failure is logged and also
        /// returns false, so false does not prove the file exists.
        /// </summary>
        public bool EnsureLocalVersionJson()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    NormalizeLegacyLocalVersionJson();
                    return false;
                }

                // The default manifest has the default version, the current UTC time in round-trip
                // ("o") format and an empty file list.
                var manifest = new BranchManifest
                {
                    Version = DownloadConfigManager.DEFAULT_LOCAL_VERSION,
                    UpdatedAt = DateTime.UtcNow.ToString("o"),
                    Files = new System.Collections.Generic.List<BranchManifestFileEntry>()
                };

                WriteLocalManifestAtomic(BranchManifestParser.Serialize(manifest));
                _loggingManager.LogInfo("Created version.json with version 0.000");
                return true;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error creating version.json: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Null is accepted and clears the branch, after which the server checks fall back to the
        /// local version.
        /// </summary>
        public void SetBranchConfig(BranchConfig branchConfig)
        {
            _branchConfig = branchConfig;
            if (branchConfig == null)
            {
                _loggingManager?.LogInfo("Branch config cleared in VersionManager - will use production branch from server");
            }
        }

        public BranchManifest LoadLocalManifest()
        {
            // Called first so that the file normally exists and any legacy layout has been
            // rewritten before it is read.
            EnsureLocalVersionJson();

            try
            {
                if (File.Exists(_configFilePath))
                    return BranchManifestParser.Parse(File.ReadAllText(_configFilePath));
            }
            catch (Exception ex)
            {
                // On a read or parse failure the error is logged and the result of parsing null is
                // returned, so callers get the parser's default manifest instead of an exception.
                _loggingManager.LogError("Error reading local version.json", ex);
            }

            return BranchManifestParser.Parse(null);
        }

        private void NormalizeLegacyLocalVersionJson()
        {
            try
            {
                var raw = File.ReadAllText(_configFilePath);
                // Rewrites only when at least one of these five quoted key names appears in the
                // raw text, such as a file containing "branchName"; a file with none of them is
                // left untouched. The search is an ordinal substring match, so it is
                // case-sensitive.
                if (raw.IndexOf("\"branchName\"", StringComparison.Ordinal) < 0 &&
                    raw.IndexOf("\"directories\"", StringComparison.Ordinal) < 0 &&
                    raw.IndexOf("\"entrypoint\"", StringComparison.Ordinal) < 0 &&
                    raw.IndexOf("\"arguments\"", StringComparison.Ordinal) < 0 &&
                    raw.IndexOf("\"websiteURL\"", StringComparison.Ordinal) < 0)
                    return;

                var manifest = BranchManifestParser.Parse(raw);
                WriteLocalManifestAtomic(BranchManifestParser.Serialize(manifest));
                _loggingManager.LogInfo("Normalized legacy local version.json to Branch Manager format.");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Failed to normalize legacy local version.json", ex);
            }
        }

        /// <summary>
        /// Gets the current version from the local configuration file
        /// </summary>
        public string GetLocalVersion(out string languageCode)
        {
            // The language code comes from LanguageManager, not from the file;
            // EnsureLocalVersionJson runs here and again inside LoadLocalManifest.
            languageCode = _languageManager.CurrentLanguage;
            EnsureLocalVersionJson();

            try
            {
                var local = LoadLocalManifest();
                // A blank stored version is replaced by the default constant.
                return string.IsNullOrWhiteSpace(local.Version) ? DownloadConfigManager.DEFAULT_LOCAL_VERSION : local.Version;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error reading local version from version.json", ex);
                OnStatusUpdate?.Invoke("Error reading local version: " + ex.Message + ". Your connection has been blocked, try using a VPN.");
            }

            return DownloadConfigManager.DEFAULT_LOCAL_VERSION;
        }

        public static bool NeedsManifestSync(BranchManifest server, BranchManifest local, bool forceVerify)
        {
            return BranchManifestParser.NeedsManifestSync(server, local, forceVerify);
        }

        /// <summary>
        /// Returns a (version, merge result) pair. With no branch, it returns the local version and
        /// a null result. When the merge reports no manifest, it returns the local version with the
        /// result, so callers can read FetchError. Otherwise it returns the server version, or
        /// "0.000" when that is blank.
        /// </summary>
        public async Task<(string Version, MergedBranchManifestResult Manifest)> FetchServerManifestAsync()
        {
            if (_branchConfig == null)
            {
                var localFallback = GetLocalVersion(out _);
                return (localFallback, null);
            }

            // There is no try block here, so network exceptions from the fetch propagate to the
            // caller.
            var merged = await DownloadConfigManager.FetchAndMergeBranchManifestAsync(_branchConfig).ConfigureAwait(false);
            if (!merged.ManifestAvailable)
            {
                string fallback = GetLocalVersion(out _);
                return (fallback, merged);
            }

            string version = string.IsNullOrWhiteSpace(merged.Manifest?.Version) ? "0.000" : merged.Manifest.Version;
            return (version, merged);
        }

        /// <summary>
        /// Gets the latest version from the server using HTTP request
        /// </summary>
        public string GetLatestServerVersion()
        {
            try
            {
                // Changes the process-wide protocol setting for all later
                // ServicePointManager-based requests, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                if (_branchConfig == null)
                {
                    string localFallback = GetLocalVersion(out _);
                    OnVersionChecked?.Invoke("Using local version: " + localFallback + " (branch config not available)");
                    return localFallback;
                }

                // Blocks on an async call. FetchServerManifestAsync uses ConfigureAwait(false),
                // which keeps this wait from deadlocking when called on the UI thread. GetResult
                // rethrows a WebException as it is, not wrapped in an AggregateException.
                var (serverVersion, merged) = FetchServerManifestAsync().GetAwaiter().GetResult();
                var localManifest = LoadLocalManifest();

                // When the CDN has no manifest, the not-found status key is raised and the local
                // version is returned.
                if (merged == null || !merged.ManifestAvailable)
                {
                    _loggingManager.LogWarning(merged?.FetchError ??
                        "Branch manifests not found on CDN for " + _branchConfig.BranchId);
                    OnStatusUpdate?.Invoke("error_branch_manifest_not_found");
                    OnVersionChecked?.Invoke("Using local version: " + localManifest.Version + " (CDN manifest missing)");
                    return GetLocalVersion(out _);
                }

                // Passes forceVerify as false, so only the manifest comparison decides. The server
                // version is returned whether or not an update is available.
                if (NeedsManifestSync(merged.Manifest, localManifest, false))
                {
                    _loggingManager.LogInfo("Manifest sync required (version or versionCode mismatch)");
                    OnUpdateAvailable?.Invoke(serverVersion);
                    OnVersionChecked?.Invoke("Update available: " + localManifest.Version + " -> " + serverVersion);
                }
                else
                {
                    OnVersionChecked?.Invoke("Version up to date: " + localManifest.Version);
                }

                return serverVersion;
            }
            catch (WebException ex)
            {
                // Only 404, 403 and 503 responses get special handling. Any other status, or a
                // failure with no response such as a DNS error or timeout, falls through to the
                // generic network branch below.
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    // A 404 raises the same manifest-not-found status key as the missing-manifest
                    // path above.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        string branchUrl = _branchConfig != null
                            ? DownloadConfigManager.GetBranchVersionJsonUrl(_branchConfig)
                            : "unknown";
                        _loggingManager.LogWarning($"Branch manifest not found (404) at {branchUrl}.");
                        OnStatusUpdate?.Invoke("error_branch_manifest_not_found");
                        string version = GetLocalVersion(out _);
                        OnVersionChecked?.Invoke("Using local version: " + version + " (CDN manifest missing)");
                        return version;
                    }

                    // 403 and 503 return the local version after a warning log, with no event
                    // raised.
                    if (response.StatusCode == HttpStatusCode.Forbidden ||
                        response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        _loggingManager.LogWarning($"Server access denied or unavailable ({response.StatusCode}). Using local version.");
                        return GetLocalVersion(out _);
                    }
                }
                
                _loggingManager.LogError("Network error retrieving latest version", ex);
                string fallbackLocalVersion = GetLocalVersion(out _);
                OnVersionChecked?.Invoke("Using local version: " + fallbackLocalVersion + " (network error)");
                return fallbackLocalVersion;
            }
            catch (Exception ex)
            {
                // Any non-network failure, including a parse error, also ends with the local
                // version instead of an exception.
                _loggingManager.LogError("Error retrieving latest version", ex);
                string genericFallbackVersion = GetLocalVersion(out _);
                OnVersionChecked?.Invoke("Using local version: " + genericFallbackVersion);
                return genericFallbackVersion;
            }
        }

        /// <summary>
        /// Gets the application file version
        /// </summary>
        public string GetApplicationVersion()
        {
            try
            {
                // Returns display text, not a bare version: the prefix is added on success, and
                // two different fallback strings separate a missing attribute from a failure.
                var assembly = Assembly.GetExecutingAssembly();
                var fileVersionAttribute = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                return fileVersionAttribute != null ? "Launcher Ver: " + fileVersionAttribute.Version : "File Version not found";
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error getting application version", ex);
                return "Version not found";
            }
        }

        /// <summary>
        /// Updates the local version stored in version.json
        /// </summary>
        public bool UpdateLocalVersion(string newVersion)
        {
            try
            {
                EnsureLocalVersionJson();
                // Read directly, so a file that can't be read fails here and is not overwritten
                // with an empty file list.
                var manifest = BranchManifestParser.Parse(File.ReadAllText(_configFilePath));
                // Only the version and timestamp change; the file list and other parsed fields are
                // written back as parsed.
                manifest.Version = newVersion;
                manifest.UpdatedAt = DateTime.UtcNow.ToString("o");
                WriteLocalManifestAtomic(BranchManifestParser.Serialize(manifest));
                
                // Fires only after the write succeeds; a failure returns false and raises no
                // event.
                OnVersionUpdated?.Invoke(newVersion);
                return true;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Failed to update local version to " + newVersion, ex);
                return false;
            }
        }

        /// <summary>
        /// Saves the manifest snapshot after all branch files are verified (Branch Manager format).
        /// </summary>
        public void SaveLocalManifestState(BranchManifest serverManifest)
        {
            try
            {
                // Null input is ignored. Unlike UpdateLocalVersion, failures are only logged and
                // nothing is returned.
                if (serverManifest == null) return;

                EnsureLocalVersionJson();
                var localManifest = BuildLocalManifestSnapshot(serverManifest);
                WriteLocalManifestAtomic(BranchManifestParser.Serialize(localManifest));
                OnVersionUpdated?.Invoke(localManifest.Version);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Failed to save local version.json manifest state", ex);
            }
        }

        /// <summary>
        /// Copies four fields: the trimmed version (or the default when blank), the version code as
        /// is, the server timestamp (or the current UTC time when blank) and a new list of the file
        /// entries. Because the list is new, later adds or removes on the server list do not change
        /// the snapshot.
        /// </summary>
        private static BranchManifest BuildLocalManifestSnapshot(BranchManifest serverManifest)
        {
            return new BranchManifest
            {
                Version = string.IsNullOrWhiteSpace(serverManifest.Version) ? DownloadConfigManager.DEFAULT_LOCAL_VERSION : serverManifest.Version.Trim(),
                VersionCode = serverManifest.VersionCode,
                UpdatedAt = string.IsNullOrWhiteSpace(serverManifest.UpdatedAt)
                    ? DateTime.UtcNow.ToString("o")
                    : serverManifest.UpdatedAt,
                Files = serverManifest.Files != null
                    ? new System.Collections.Generic.List<BranchManifestFileEntry>(serverManifest.Files)
                    : new System.Collections.Generic.List<BranchManifestFileEntry>()
            };
        }

        /// <summary>
        /// Writes the full text to a .tmp file beside the target, then deletes the old file and
        /// moves the temp file into place. A failed write therefore leaves the previous file
        /// intact, and a stale .tmp is simply overwritten.
        /// </summary>
        private void WriteLocalManifestAtomic(string jsonContent)
        {
            var directory = Path.GetDirectoryName(_configFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string tempPath = _configFilePath + ".tmp";
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllText(tempPath, jsonContent, Encoding.UTF8);
            // The delete is needed because File.Move throws when the destination exists. Between
            // the delete and the move, no version.json exists, and a later EnsureLocalVersionJson
            // would create a default one.
            if (File.Exists(_configFilePath))
                File.Delete(_configFilePath);
            File.Move(tempPath, _configFilePath);
        }

        /// <summary>
        /// Saves a Branch Manager manifest to version.json.
        /// </summary>
        public void SaveLocalManifest(string jsonContent)
        {
            try
            {
                // Blank input is ignored. Otherwise the text is parsed and re-serialized rather
                // than written verbatim, so the file always holds the serializer's output.
                if (string.IsNullOrWhiteSpace(jsonContent))
                    return;

                var manifest = BranchManifestParser.Parse(jsonContent);
                WriteLocalManifestAtomic(BranchManifestParser.Serialize(manifest));
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Failed to save local version.json manifest", ex);
            }
        }

        /// <summary>
        /// Checks for updates and triggers appropriate actions
        /// </summary>
        public async Task CheckForUpdatesAsync(bool forceVerify = false)
        {
            try
            {
                EnsureLocalVersionJson();
                // The checking key is raised first, before any file or network work.
                OnStatusUpdate?.Invoke("checking_updates");

                string localVersion = GetLocalVersion(out string localLanguageCode);
                OnVersionChecked?.Invoke("Version: " + localVersion);

                // Without a branch there is nothing to compare against, so only the error key is
                // raised and no download is requested.
                if (_branchConfig == null)
                {
                    OnStatusUpdate?.Invoke("error_loading_branch_config");
                    return;
                }

                // ConfigureAwait(false) lets the code after this line, including every event
                // raised below, run on a thread-pool thread. Subscribers that touch controls must
                // marshal to the UI thread themselves.
                var (serverVersion, merged) = await FetchServerManifestAsync().ConfigureAwait(false);

                if (merged == null || !merged.ManifestAvailable)
                {
                    _loggingManager.LogError(merged?.FetchError ??
                        "Branch manifests (version.json / data.json) not found on CDN. Publish the branch from Branch Manager.");
                    OnStatusUpdate?.Invoke("error_branch_manifest_not_found");
                    return;
                }

                var localManifest = LoadLocalManifest();

                // forceVerify is also checked on its own, so a repair always requests a download,
                // even when the manifests match.
                if (forceVerify || NeedsManifestSync(merged.Manifest, localManifest, forceVerify))
                {
                    _loggingManager.LogInfo(
                        "Manifest sync required: local " + localManifest.Version +
                        " -> server " + serverVersion +
                        " (files: " + (merged.Manifest?.Files?.Count ?? 0) + ")");

                    OnVersionChecked?.Invoke(forceVerify ? "Repair: verifying files (server " + serverVersion + ")" : "Updating to: " + serverVersion);

                    string updateJsonUrl = DownloadConfigManager.GetBranchVersionJsonUrl(_branchConfig);
                    // Combining with an empty string returns the base directory unchanged, so the
                    // local path passed on is the application folder.
                    string localConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "");
                    string baseDownloadUrl = DownloadConfigManager.GetBaseDownloadUrl(_branchConfig);

                    OnDownloadRequired?.Invoke(updateJsonUrl, localConfigPath, baseDownloadUrl, serverVersion);
                }
                else
                {
                    // The ready key raised here is one of the ready keys matched in
                    // UIManager.IsReadyStatus.
                    OnStatusUpdate?.Invoke("game_ready_to_play");
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error checking for updates", ex);
                // Exceptions from the branch fetch end here as a status message instead of
                // escaping the task.
                OnStatusUpdate?.Invoke("Error checking for updates: " + ex.Message + ". Your connection has been blocked, try using a VPN.");
            }
        }


        /// <summary>
        /// Compares two version strings
        /// </summary>
        public bool IsVersionNewer(string version1, string version2)
        {
            try
            {
                // Uses System.Version, which needs two to four dot-separated numbers. "1.10" vs
                // "1.9" returns true because 10 > 9, unlike a decimal comparison. A single number
                // such as "5", or a non-numeric part, throws; that is logged and read as not
                // newer.
                if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2))
                    return false;

                var v1 = new Version(version1);
                var v2 = new Version(version2);
                
                return v1 > v2;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error comparing versions: {version1} vs {version2}", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets comprehensive version information
        /// </summary>
        public string GetVersionInfo()
        {
            try
            {
                string localVersion = GetLocalVersion(out string localLanguageCode);
                string appVersion = GetApplicationVersion();

                return $"Local: {localVersion} | Language: {localLanguageCode} | {appVersion}";
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error getting version info", ex);
                return "Version information unavailable";
            }
        }

        /// <summary>
        /// Updates launcher status
        /// </summary>
        public void UpdateStatus(string status)
        {
            // Lets other components raise OnStatusUpdate through this manager; the status is
            // passed on unchanged.
            OnStatusUpdate?.Invoke(status);
        }
    }
}
