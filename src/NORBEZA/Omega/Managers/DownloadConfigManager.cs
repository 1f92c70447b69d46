using NORBEZA.Omega.Models;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Manages download URLs. Uses branch-specific URLs from BranchConfig only.
    /// No hardcoded production URLs for certification compliance.
    /// </summary>
    public static class DownloadConfigManager
    {
        private const string LAUNCHER_VERSION_FILE = "launcher_version.txt";
        private const string VERSION_JSON_FILE = "version.json";
        private const string LEGACY_DATA_JSON_FILE = "data.json";
        /// <summary>Game client / launcher updater config (server-defined exe + patchlist sources).</summary>
        private const string PATCHER_CONFIG_FILE = "patcher_config.xml";
        public const string DEFAULT_LOCAL_VERSION = "0.000";

        /// <summary>
        /// Gets the base download URL for game files from branch config.
        /// Appends the game files prefix only when the branch link does not already end with it or with "/files".
        /// </summary>
        /// <param name="branchConfig">Branch configuration containing the download base URL</param>
        /// <returns>Base URL for file downloads from the specific branch</returns>
        /// <exception cref="ArgumentNullException">Thrown when branchConfig is null</exception>
        /// <exception cref="ArgumentException">Thrown when branchConfig has no valid download link</exception>
        public static string GetBaseDownloadUrl(BranchConfig branchConfig)
        {
            if (branchConfig == null)
            {
                throw new ArgumentNullException(nameof(branchConfig), "Branch configuration is required. No hardcoded production URLs are available.");
            }

            if (string.IsNullOrWhiteSpace(branchConfig.BranchDownloadLink))
            {
                throw new ArgumentException("Branch download link is missing or invalid in branch configuration.", nameof(branchConfig));
            }

            var baseUrl = branchConfig.BranchDownloadLink.TrimEnd('/');
            var prefix = (branchConfig.GameFilesPrefix ?? "files").Trim().Trim('/');
            // When the link already ends in "/files" or in the configured prefix, the prefix isn't
            // added again. For example, ".../main/pkg/" with prefix "pkg" stays ".../main/pkg",
            // while ".../main" with prefix "pkg" becomes ".../main/pkg".
            if (!baseUrl.EndsWith("/files", StringComparison.OrdinalIgnoreCase) &&
                !baseUrl.EndsWith("/" + prefix, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(prefix))
                {
                    baseUrl = baseUrl + "/" + prefix;
                }
            }

            return baseUrl;
        }

        /// <summary>
        /// Gets the launcher_version.txt URL from branch config.
        /// Derives URL from the branch download link by replacing the path with launcher/launcher_version.txt
        /// </summary>
        /// <param name="branchConfig">Branch configuration containing the download base URL</param>
        /// <returns>URL to launcher_version.txt for this specific branch</returns>
        /// <exception cref="ArgumentNullException">Thrown when branchConfig is null</exception>
        /// <exception cref="ArgumentException">Thrown when branchConfig has no valid download link</exception>
        public static string GetLauncherVersionUrl(BranchConfig branchConfig)
        {
            if (branchConfig == null)
            {
                throw new ArgumentNullException(nameof(branchConfig), "Branch configuration is required. No hardcoded production URLs are available.");
            }

            if (string.IsNullOrWhiteSpace(branchConfig.BranchDownloadLink))
            {
                throw new ArgumentException("Branch download link is missing or invalid in branch configuration.", nameof(branchConfig));
            }

            // Extract base URL (protocol + hostname + port) from branch download link
            try
            {
                var uri = new Uri(branchConfig.BranchDownloadLink);
                return $"{uri.Scheme}://{uri.Authority}/launcher/{LAUNCHER_VERSION_FILE}";
            }
            catch (UriFormatException ex)
            {
                throw new ArgumentException($"Invalid branch download link format: {branchConfig.BranchDownloadLink}", nameof(branchConfig), ex);
            }
        }

        /// <summary>
        /// Branch root URL, without /files/ suffix.
        /// </summary>
        public static string GetBranchRootUrl(BranchConfig branchConfig)
        {
            // Only strips the literal "/files". A custom prefix other than "files" is left in the
            // returned root.
            var filesBase = GetBaseDownloadUrl(branchConfig).TrimEnd('/');
            if (filesBase.EndsWith("/files", StringComparison.OrdinalIgnoreCase))
            {
                return filesBase.Substring(0, filesBase.Length - "/files".Length);
            }

            return filesBase;
        }

        /// <summary>
        /// Live/release manifest URL from branch config.
        /// </summary>
        /// <param name="branchConfig">Branch configuration containing the download base URL</param>
        /// <returns>URL to version.json for this branch</returns>
        public static string GetBranchVersionJsonUrl(BranchConfig branchConfig)
        {
            if (branchConfig == null)
            {
                throw new ArgumentNullException(nameof(branchConfig), "Branch configuration is required. No hardcoded production URLs are available.");
            }

            if (string.IsNullOrWhiteSpace(branchConfig.BranchDownloadLink))
            {
                throw new ArgumentException("Branch download link is missing or invalid in branch configuration.", nameof(branchConfig));
            }

            // Built from the raw download link, so version.json sits under the files folder, e.g.
            // ".../main/files/version.json".
            return branchConfig.BranchDownloadLink.TrimEnd('/') + "/" + VERSION_JSON_FILE;
        }

        /// <summary>
        /// Legacy data.json URL at the branch root.
        /// Not the primary live version source.
        /// </summary>
        public static string GetBranchDataJsonUrl(BranchConfig branchConfig)
        {
            if (branchConfig == null)
            {
                throw new ArgumentNullException(nameof(branchConfig), "Branch configuration is required. No hardcoded production URLs are available.");
            }

            return GetBranchRootUrl(branchConfig) + "/" + LEGACY_DATA_JSON_FILE;
        }

        public static string ResolveDataJsonUrlFromVersionJsonUrl(string versionJsonUrl)
        {
            if (string.IsNullOrWhiteSpace(versionJsonUrl) ||
                !versionJsonUrl.EndsWith("/" + VERSION_JSON_FILE, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // {branchRoot}/files/version.json -> {branchRoot}/data.json
            var branchRoot = versionJsonUrl.Substring(0, versionJsonUrl.Length - VERSION_JSON_FILE.Length - 1).TrimEnd('/');
            if (branchRoot.EndsWith("/files", StringComparison.OrdinalIgnoreCase))
            {
                branchRoot = branchRoot.Substring(0, branchRoot.Length - "/files".Length);
            }

            return branchRoot + "/" + LEGACY_DATA_JSON_FILE;
        }

        /// <summary>
        /// patcher_config.xml URL next to version.json, under the branch download link.
        /// </summary>
        public static string GetPatcherConfigUrl(BranchConfig branchConfig)
        {
            if (branchConfig == null)
            {
                throw new ArgumentNullException(nameof(branchConfig), "Branch configuration is required. No hardcoded production URLs are available.");
            }

            if (string.IsNullOrWhiteSpace(branchConfig.BranchDownloadLink))
            {
                throw new ArgumentException("Branch download link is missing or invalid in branch configuration.",
                    nameof(branchConfig));
            }

            return branchConfig.BranchDownloadLink.TrimEnd('/') + "/" + PATCHER_CONFIG_FILE;
        }

        /// <summary>
        /// Downloads live manifest: version.json first, then data.json if that is what the host serves.
        /// Both use the same parser; version.json is primary for branch updates.
        /// </summary>
        public static async Task<MergedBranchManifestResult> FetchAndMergeBranchManifestAsync(BranchConfig branchConfig)
        {
            if (branchConfig == null)
            {
                throw new ArgumentNullException(nameof(branchConfig));
            }

            // The two URLs differ: version.json sits under the files folder, data.json at the
            // branch root.
            var versionJsonUrl = GetBranchVersionJsonUrl(branchConfig);
            var dataJsonUrl = GetBranchDataJsonUrl(branchConfig);
            string dataJsonRaw = null;
            string versionJsonRaw;

            using (var client = new WebClient())
            {
                client.Headers.Add("User-Agent", "NorbeRenLauncher/1.0");
                client.Encoding = System.Text.Encoding.UTF8;
                versionJsonRaw = await DownloadManifestJsonAsync(client, versionJsonUrl).ConfigureAwait(false);

                // When version.json is missing or empty, data.json becomes the primary manifest.
                // Only a 404 is swallowed, and other web errors propagate to the caller.
                if (string.IsNullOrWhiteSpace(versionJsonRaw) && !string.IsNullOrWhiteSpace(dataJsonUrl))
                {
                    try
                    {
                        dataJsonRaw = await client.DownloadStringTaskAsync(new Uri(dataJsonUrl)).ConfigureAwait(false);
                        versionJsonRaw = dataJsonRaw;
                    }
                    catch (WebException ex) when (ex.Response is HttpWebResponse response &&
                                                  response.StatusCode == HttpStatusCode.NotFound)
                    {
                        dataJsonRaw = null;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(dataJsonUrl))
                {
                    // When version.json was found, data.json is still fetched as a legacy source
                    // to merge in.
                    try
                    {
                        dataJsonRaw = await client.DownloadStringTaskAsync(new Uri(dataJsonUrl)).ConfigureAwait(false);
                    }
                    catch (WebException ex) when (ex.Response is HttpWebResponse response &&
                                                  response.StatusCode == HttpStatusCode.NotFound)
                    {
                        dataJsonRaw = null;
                    }
                }
            }

            // Even when both manifests are missing, the result still carries a parsed empty
            // manifest, built from Parse(null), along with both URLs.
            if (string.IsNullOrWhiteSpace(versionJsonRaw))
            {
                return new MergedBranchManifestResult
                {
                    ManifestAvailable = false,
                    FetchError = "No version.json or data.json found at " + versionJsonUrl + " or " + dataJsonUrl,
                    Manifest = BranchManifestParser.Parse(null),
                    VersionJsonUrl = versionJsonUrl,
                    DataJsonUrl = dataJsonUrl
                };
            }

            var merged = BranchManifestParser.Parse(versionJsonRaw);
            // Merges only when the data.json text differs from the primary manifest. This skips
            // the case where data.json itself was used as the primary.
            if (!string.IsNullOrWhiteSpace(dataJsonRaw) &&
                !string.Equals(versionJsonRaw, dataJsonRaw, StringComparison.Ordinal))
            {
                var legacy = BranchManifestParser.Parse(dataJsonRaw);
                BranchManifestParser.ApplyDataJson(merged, legacy);
            }

            return new MergedBranchManifestResult
            {
                ManifestAvailable = true,
                Manifest = merged,
                VersionJsonRaw = versionJsonRaw,
                DataJsonRaw = dataJsonRaw,
                VersionJsonUrl = versionJsonUrl,
                DataJsonUrl = dataJsonUrl
            };
        }

        /// <summary>
        /// Maps a blank URL or an HTTP 404 to null. Any other WebException propagates.
        /// </summary>
        private static async Task<string> DownloadManifestJsonAsync(WebClient client, string manifestUrl)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                return null;
            }

            try
            {
                return await client.DownloadStringTaskAsync(new Uri(manifestUrl)).ConfigureAwait(false);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response &&
                                          response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }
}
