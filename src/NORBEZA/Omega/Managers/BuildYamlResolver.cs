/*
 * Turns a branch id, read from the uri: key of a build.yaml text or passed in directly, into a
 * BranchConfig. ResolveFromBuildYaml and ResolveBranchId download {cdn}/{branchId}/data.json,
 * deserialize it, and build the download link {cdn}/{branchId}/{prefix}/. They then fill blank
 * server and BugTrap fields from configOptions.xml in that same CDN folder. Fetch and parse
 * failures come back as null or as unchanged fields rather than as exceptions, so a null config
 * can mean a rejected id, a network error or a malformed document. The CDN origin is the
 * cdnBaseUrl argument when it is non-null, otherwise the CdnBaseUrl property.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Resolves website build.yaml (uri) → CDN data.json (launcher metadata, not game package downloads).
    /// </summary>
    public static class BuildYamlResolver
    {
        public const string BuildYamlFileName = "build.yaml";

        /// <summary>HTTPS edge origin only (no path).</summary>
        public static string CdnBaseUrl
        {
            get
            {
                // Falls back to a built-in origin when app settings have no CdnBaseUrl key; any
                // non-null cdnBaseUrl argument in the methods below takes precedence over this
                // property.
                return System.Configuration.ConfigurationManager.AppSettings["CdnBaseUrl"] ?? "https://cdn.launcher.example";
            }
        }

        public static string ParseUriFromYaml(string yamlContent)
        {
            if (string.IsNullOrWhiteSpace(yamlContent))
            {
                return null;
            }

            var lines = yamlContent.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            // Lines are scanned in order and the first uri: line returns, so a later uri: entry is
            // ignored.
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                // The pattern is anchored to the trimmed line, so an indented uri: still matches
                // but a key like base_uri: does not. \S+ stops at the first space, which drops
                // trailing comments: uri: "main-live"  # live yields "main-live", and then
                // main-live after the quotes are trimmed.
                var match = Regex.Match(trimmed, @"^uri:\s*(\S+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // The trim removes any run of either quote character from both ends without
                    // needing a matching pair, and a quoted value with a space, uri: 'a b', yields
                    // only a.
                    return match.Groups[1].Value.Trim().Trim('"', '\'');
                }
            }

            // Reached only if no line started with uri:. This search is unanchored over the whole
            // text, so it can match uri: inside a longer key or on a commented-out line that the
            // first pass skipped.
            var fallback = Regex.Match(yamlContent, @"uri:\s*(\S+)", RegexOptions.IgnoreCase);
            if (fallback.Success)
            {
                return fallback.Groups[1].Value.Trim().Trim('"', '\'');
            }

            return null;
        }

        /// <summary>
        /// Returns null for an empty or rejected id, an empty body or any failure, so callers see a
        /// single failure value.
        /// </summary>
        public static BranchDataJsonDocument FetchDataJson(string branchId, string cdnBaseUrl = null)
        {
            branchId = (branchId ?? "").Trim();
            // An id containing a slash, backslash or NUL is refused so that it stays one path
            // segment of the URL; the check runs after trimming, so surrounding spaces are
            // tolerated.
            if (string.IsNullOrEmpty(branchId) || branchId.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
            {
                return null;
            }

            // Trailing slashes are trimmed so that a base ending in / and branch main still give
            // {base}/main/data.json with one separator.
            var baseUrl = (cdnBaseUrl ?? CdnBaseUrl).TrimEnd('/');
            var url = baseUrl + "/" + branchId + "/data.json";

            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "NorbeRenLauncher/1.0");
                    client.Encoding = Encoding.UTF8;
                    var json = client.DownloadString(url);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        return null;
                    }

                    // The text is re-encoded to UTF-8 bytes because ReadObject reads from a
                    // stream; the as cast yields null instead of throwing if the result is another
                    // type.
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(BranchDataJsonDocument));
                        return serializer.ReadObject(stream) as BranchDataJsonDocument;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public static BranchConfig BranchConfigFromDataJson(string branchId, BranchDataJsonDocument data, string cdnBaseUrl = null)
        {
            // A null data argument returns null, so a failed FetchDataJson passes straight through
            // the resolve methods as a null config.
            if (data == null || string.IsNullOrWhiteSpace(branchId))
            {
                return null;
            }

            // A missing or blank GameFilesPrefix becomes files, and surrounding slashes are
            // stripped: " /pkg/ " with branch main gives {base}/main/pkg/, always ending in a
            // slash.
            var prefix = (data.GameFilesPrefix ?? "files").Trim().Trim('/');
            if (string.IsNullOrEmpty(prefix))
            {
                prefix = "files";
            }

            var baseUrl = (cdnBaseUrl ?? CdnBaseUrl).TrimEnd('/');
            var downloadLink = baseUrl + "/" + branchId + "/" + prefix + "/";

            var config = new BranchConfig
            {
                BranchId = branchId,
                BranchName = string.IsNullOrWhiteSpace(data.BranchName) ? branchId : data.BranchName.Trim(),
                BranchDownloadLink = downloadLink,
                ServerIp = data.ServerIp?.Trim() ?? "",
                ServerPort = data.ServerPort?.Trim() ?? "",
                GameFilesPrefix = prefix
            };
            // The endpoint fallback runs before the BugTrap fallback, and each one downloads
            // configOptions.xml separately. Building one config can therefore make up to four CDN
            // requests when both lookups try both file names.
            ApplyServerEndpointFallback(config, baseUrl);
            ApplyBugTrapFromConfigOptions(config, baseUrl);
            return config;
        }

        /// <summary>
        /// Fills ServerIp/ServerPort from configOptions.xml on CDN when data.json omits them (e.g. stub before real build).
        /// </summary>
        public static void ApplyServerEndpointFallback(BranchConfig config, string cdnBaseUrl = null)
        {
            if (config == null)
            {
                return;
            }

            // The CDN is consulted when either field is blank, but only blank fields are
            // overwritten below, so values from data.json are kept.
            if (!string.IsNullOrWhiteSpace(config.ServerIp) && !string.IsNullOrWhiteSpace(config.ServerPort))
            {
                return;
            }

            // Without a branch id the CDN lookup is skipped, but the local fallback at the end
            // still runs.
            if (!string.IsNullOrWhiteSpace(config.BranchId))
            {
                var prefix = (config.GameFilesPrefix ?? "files").Trim().Trim('/');
                if (string.IsNullOrEmpty(prefix))
                {
                    prefix = "files";
                }

                var xml = FetchConfigOptionsXmlFromCdn(config.BranchId, prefix, cdnBaseUrl);
                if (!string.IsNullOrWhiteSpace(xml) &&
                    ConfigOptionsReader.TryParseServerEndpoint(xml, out var ip, out var port))
                {
                    // TryParseServerEndpoint returns true only when both ip and port are
                    // non-empty, so the parsed values need no further check.
                    if (string.IsNullOrWhiteSpace(config.ServerIp))
                    {
                        config.ServerIp = ip;
                    }

                    if (string.IsNullOrWhiteSpace(config.ServerPort))
                    {
                        config.ServerPort = port;
                    }
                }
            }

            // Runs whenever neither early return fired, whether or not the CDN lookup filled the
            // fields.
            config.ApplyConfigOptionsFallback(null);
        }

        /// <summary>
        /// Fills BugTrap from CDN configOptions.xml when data.json (or prior fallbacks) left fields empty.
        /// </summary>
        public static void ApplyBugTrapFromConfigOptions(BranchConfig config, string cdnBaseUrl = null)
        {
            if (config == null)
            {
                return;
            }

            // Returns early only when all three BugTrap fields are set; a single blank field
            // triggers the CDN fetch.
            if (!string.IsNullOrWhiteSpace(config.BugTrapIp) &&
                !string.IsNullOrWhiteSpace(config.BugTrapPort) &&
                !string.IsNullOrWhiteSpace(config.BugTrapFolder))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(config.BranchId))
            {
                var prefix = (config.GameFilesPrefix ?? "files").Trim().Trim('/');
                if (string.IsNullOrEmpty(prefix))
                {
                    prefix = "files";
                }

                var xml = FetchConfigOptionsXmlFromCdn(config.BranchId, prefix, cdnBaseUrl);
                if (!string.IsNullOrWhiteSpace(xml) &&
                    ConfigOptionsReader.TryParseBugTrap(xml, out var ip, out var port, out var folder))
                {
                    // TryParseBugTrap succeeds when any one attribute is present. Each field is
                    // therefore copied separately, and only from a non-empty parsed value, which
                    // leaves other blanks for the local fallback.
                    if (string.IsNullOrWhiteSpace(config.BugTrapIp) && !string.IsNullOrEmpty(ip))
                    {
                        config.BugTrapIp = ip;
                    }

                    if (string.IsNullOrWhiteSpace(config.BugTrapPort) && !string.IsNullOrEmpty(port))
                    {
                        config.BugTrapPort = port;
                    }

                    if (string.IsNullOrWhiteSpace(config.BugTrapFolder) && !string.IsNullOrEmpty(folder))
                    {
                        config.BugTrapFolder = folder;
                    }
                }
            }

            config.ApplyBugTrapLocalFallback(null);
        }

        /// <summary>
        /// Downloads <c>{cdn}/{branchId}/{prefix}/configOptions.xml</c> (lowercase first, then legacy ConfigOptions.xml).
        /// </summary>
        public static string FetchConfigOptionsXmlFromCdn(
            string branchId,
            string gameFilesPrefix = "files",
            string cdnBaseUrl = null)
        {
            branchId = (branchId ?? "").Trim();
            // Uses the same id rule as FetchDataJson, so an id rejected there also gets no XML
            // here.
            if (string.IsNullOrEmpty(branchId) || branchId.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
            {
                return null;
            }

            var prefix = (gameFilesPrefix ?? "files").Trim().Trim('/');
            if (string.IsNullOrEmpty(prefix))
            {
                prefix = "files";
            }

            var baseUrl = (cdnBaseUrl ?? CdnBaseUrl).TrimEnd('/');
            // Names are tried in this order, and the first download that succeeds is returned,
            // even with an empty body. Any exception, a 404 included, moves on to the next name.
            var fileNames = new[] { "configOptions.xml", "ConfigOptions.xml" };

            foreach (var fileName in fileNames)
            {
                var url = baseUrl + "/" + branchId + "/" + prefix + "/" + fileName;
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("User-Agent", "NorbeRenLauncher/1.0");
                        return client.DownloadString(url);
                    }
                }
                catch
                {
                    // try next candidate
                }
            }

            // Null only when both file names failed.
            return null;
        }

        /// <summary>Resolve host yaml (on your website), then fetch data.json from CDN.</summary>
        public static BranchConfig ResolveFromBuildYaml(string yamlContent, string cdnBaseUrl = null)
        {
            // The uri: value is used directly as the branch id.
            var branchId = ParseUriFromYaml(yamlContent);
            if (string.IsNullOrWhiteSpace(branchId))
            {
                return null;
            }

            var data = FetchDataJson(branchId, cdnBaseUrl);
            var config = BranchConfigFromDataJson(branchId, data, cdnBaseUrl);
            // NormalizeDownloadLink runs only on configs that pass IsValid, but an invalid
            // non-null config is still returned, so callers must check it themselves.
            if (config != null && config.IsValid())
            {
                config.NormalizeDownloadLink();
            }

            return config;
        }

        public static BranchConfig ResolveBranchId(string branchId, string cdnBaseUrl = null)
        {
            // Same pipeline as ResolveFromBuildYaml for an id already in hand; an empty or
            // rejected id gives null data and therefore a null config.
            var data = FetchDataJson(branchId, cdnBaseUrl);
            var config = BranchConfigFromDataJson(branchId, data, cdnBaseUrl);
            if (config != null && config.IsValid())
            {
                config.NormalizeDownloadLink();
            }

            return config;
        }

        /// <summary>True when yaml has a top-level uri: branch id (not classic per-branch XML).</summary>
        public static bool IsBuildYamlContent(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            // True when the text, after leading whitespace, starts with uri: or a later line
            // starts with uri: in column zero. An indented later key, as in name: x\n  uri: y,
            // returns false. Matching ignores case, and \r\n endings still match because \n comes
            // right before the key.
            var trimmed = content.TrimStart();
            return trimmed.StartsWith("uri:", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.IndexOf("\nuri:", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
