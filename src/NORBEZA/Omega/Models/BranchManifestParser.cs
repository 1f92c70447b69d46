using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace NORBEZA.Omega.Models
{
    /// <summary>
    /// Reads and writes version.json / data.json manifests.
    /// </summary>
    public static class BranchManifestParser
    {
        /// <summary>
        /// Never returns null: null, blank or invalid JSON give an empty manifest.
        /// </summary>
        public static BranchManifest Parse(string json)
        {
            var manifest = new BranchManifest();
            if (string.IsNullOrWhiteSpace(json))
                return manifest;

            try
            {
                // A top-level array or scalar is not a manifest and gives an empty one.
                if (!(new JavaScriptSerializer().DeserializeObject(json) is Dictionary<string, object> root))
                    return manifest;

                manifest.Version = Text(root, "version");
                manifest.VersionCode = Text(root, "versionCode");
                manifest.UpdatedAt = Text(root, "updatedAt");
                manifest.Entrypoint = Text(root, "entrypoint");

                if (root.TryGetValue("arguments", out object arguments))
                {
                    // A single value becomes a one-element array, e.g. "-w" gives ["-w"]. A null
                    // element becomes "", and a nested object becomes its type name.
                    manifest.Arguments = arguments is object[] list
                        ? list.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)).ToArray()
                        : new[] { Convert.ToString(arguments, CultureInfo.InvariantCulture) };
                }

                // Entries that are not objects, or have no path, are skipped. Duplicate paths are
                // kept here and dropped in ToChecksumDictionary.
                if (root.TryGetValue("files", out object files) && files is object[] entries)
                {
                    foreach (var entry in entries.OfType<Dictionary<string, object>>())
                    {
                        string path = Text(entry, "path");
                        if (string.IsNullOrWhiteSpace(path))
                            continue;

                        // Size may be a JSON number or a numeric string. Anything else, including
                        // a decimal like 12.5, leaves 0.
                        long.TryParse(Text(entry, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long size);
                        manifest.Files.Add(new BranchManifestFileEntry { Path = path, Md5 = Text(entry, "md5"), Size = size, Url = Text(entry, "url") });
                    }
                }

                return manifest;
            }
            catch (ArgumentException)
            {
                // Both failures give a fresh empty manifest, discarding any fields read so far.
                return new BranchManifest();
            }
            catch (InvalidOperationException)
            {
                return new BranchManifest();
            }
        }

        /// <summary>
        /// The local version.json: version, versionCode, updatedAt and files only, none of the
        /// legacy keys (branchName, directories, entrypoint, arguments, websiteURL).
        /// </summary>
        public static string Serialize(BranchManifest manifest)
        {
            // A null manifest gives empty strings and an empty files list.
            manifest = manifest ?? new BranchManifest();
            var root = new Dictionary<string, object>
            {
                ["version"] = manifest.Version ?? "",
                ["versionCode"] = manifest.VersionCode ?? "",
                ["updatedAt"] = manifest.UpdatedAt ?? "",
                ["files"] = (manifest.Files ?? new List<BranchManifestFileEntry>()).Select(file =>
                {
                    // Size stays a JSON number; path is written even when null.
                    var entry = new Dictionary<string, object> { ["path"] = file.Path, ["md5"] = file.Md5 ?? "", ["size"] = file.Size };
                    // The url key is left out entirely rather than written empty.
                    if (!string.IsNullOrWhiteSpace(file.Url))
                        entry["url"] = file.Url;
                    return entry;
                }).ToList()
            };
            return new JavaScriptSerializer().Serialize(root);
        }

        /// <summary>
        /// Fills what version.json lacks from data.json.
        /// </summary>
        public static void ApplyDataJson(BranchManifest target, BranchManifest dataJson)
        {
            if (target == null || dataJson == null)
                return;

            // Only blank fields are filled, so version.json values win whenever present.
            if (string.IsNullOrWhiteSpace(target.Version))
                target.Version = dataJson.Version;
            if (string.IsNullOrWhiteSpace(target.VersionCode))
                target.VersionCode = dataJson.VersionCode;
            if (string.IsNullOrWhiteSpace(target.UpdatedAt))
                target.UpdatedAt = dataJson.UpdatedAt;
            if (string.IsNullOrWhiteSpace(target.Entrypoint))
                target.Entrypoint = dataJson.Entrypoint;
            if (target.Arguments == null || target.Arguments.Length == 0)
                target.Arguments = dataJson.Arguments;
            // data.json files are used only when version.json lists none, and that list is shared,
            // not copied.
            if (target.Files == null || target.Files.Count == 0)
                target.Files = dataJson.Files;
        }

        /// <summary>
        /// path → (md5, size, url); the url is the entry's own absolute url, else baseUrl + "/" + path.
        /// </summary>
        public static Dictionary<string, (string md5, long size, string url)> ToChecksumDictionary(BranchManifest manifest, string baseUrl)
        {
            // Paths compare case-insensitively and the first entry wins, so "Data/a.pak" and
            // "data/a.pak" count once.
            var result = new Dictionary<string, (string md5, long size, string url)>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest?.Files ?? new List<BranchManifestFileEntry>())
            {
                if (string.IsNullOrWhiteSpace(file.Path) || result.ContainsKey(file.Path))
                    continue;

                // Only an absolute http(s) url of the entry's own is used. Otherwise baseUrl "B/"
                // and path "/x/y.dll" give "B/x/y.dll".
                string url = Uri.TryCreate(file.Url, UriKind.Absolute, out Uri own) && (own.Scheme == Uri.UriSchemeHttp || own.Scheme == Uri.UriSchemeHttps)
                    ? file.Url
                    : (baseUrl ?? "").TrimEnd('/') + "/" + file.Path.TrimStart('/');
                // The key is the path as written, not the trimmed form used in the URL.
                result[file.Path] = (file.Md5, file.Size, url);
            }

            return result;
        }

        /// <summary>
        /// True when forced, or when the server's version or versionCode differs from the local one.
        /// </summary>
        public static bool NeedsManifestSync(BranchManifest server, BranchManifest local, bool forceVerify)
        {
            // Order matters: forcing wins even with no server manifest. No server manifest means
            // nothing to sync, and no local one always syncs.
            if (forceVerify)
                return true;
            if (server == null)
                return false;
            if (local == null)
                return true;

            // Compared ordinally after trimming: "1.0" and "1.00" differ, " 1.0 " equals "1.0",
            // and a missing value equals an empty one.
            return !string.Equals((server.Version ?? "").Trim(), (local.Version ?? "").Trim(), StringComparison.Ordinal) ||
                   !string.Equals((server.VersionCode ?? "").Trim(), (local.VersionCode ?? "").Trim(), StringComparison.Ordinal);
        }

        private static string Text(Dictionary<string, object> values, string key)
        {
            // Arrays and objects give null rather than a type name. Scalars become invariant text,
            // e.g. true gives "True".
            return values.TryGetValue(key, out object value) && value != null && !(value is object[]) && !(value is Dictionary<string, object>)
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : null;
        }
    }
}
