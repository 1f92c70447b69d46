using System.Collections.Generic;

namespace NORBEZA.Omega.Models
{
    /// <summary>
    /// A branch's version.json: its version, the game files with their checksums, and how to start
    /// the client.
    /// </summary>
    public class BranchManifest
    {
        public string Version { get; set; }
        public string VersionCode { get; set; }
        public string UpdatedAt { get; set; }
        public List<BranchManifestFileEntry> Files { get; set; } = new List<BranchManifestFileEntry>();
        public string Entrypoint { get; set; }
        public string[] Arguments { get; set; }
    }

    public class BranchManifestFileEntry
    {
        /// <summary>Path under the install folder, with '/' separators.</summary>
        public string Path { get; set; }
        public string Md5 { get; set; }
        public long Size { get; set; }
        /// <summary>Optional absolute download URL; otherwise the file lies under the branch's files URL.</summary>
        public string Url { get; set; }
    }
}
