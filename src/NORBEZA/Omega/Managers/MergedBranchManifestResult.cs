using NORBEZA.Omega.Models;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// The branch manifest as fetched from the CDN: version.json merged with data.json.
    /// </summary>
    public class MergedBranchManifestResult
    {
        public bool ManifestAvailable { get; set; }
        public string FetchError { get; set; }
        public BranchManifest Manifest { get; set; }
        public string VersionJsonRaw { get; set; }
        public string DataJsonRaw { get; set; }
        public string VersionJsonUrl { get; set; }
        public string DataJsonUrl { get; set; }
    }
}
