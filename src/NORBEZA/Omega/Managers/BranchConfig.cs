using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// One branch of the game: where its files are on the CDN and which servers the client uses.
    /// </summary>
    public class BranchConfig
    {
        public string BranchId { get; set; }
        public string BranchName { get; set; }
        public string BranchDownloadLink { get; set; }
        public string ServerIp { get; set; }
        public string ServerPort { get; set; }
        public string GameFilesPrefix { get; set; }
        public string BugTrapIp { get; set; }
        public string BugTrapPort { get; set; }
        public string BugTrapFolder { get; set; }

        /// <summary>
        /// A branch id and an absolute http(s) download link.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(BranchId) &&
                   Uri.TryCreate(BranchDownloadLink?.Trim(), UriKind.Absolute, out Uri link) &&
                   (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Trims the link and gives it exactly one trailing slash.
        /// </summary>
        public void NormalizeDownloadLink()
        {
            if (!string.IsNullOrWhiteSpace(BranchDownloadLink))
            {
                BranchDownloadLink = BranchDownloadLink.Trim().TrimEnd('/') + "/";
            }
        }

        /// <summary>
        /// Fills only an empty ServerIp or ServerPort from the local configOptions.xml.
        /// </summary>
        public void ApplyConfigOptionsFallback(string appPath)
        {
            if (!string.IsNullOrWhiteSpace(ServerIp) && !string.IsNullOrWhiteSpace(ServerPort))
                return;

            if (ConfigOptionsReader.TryReadServerEndpoint(appPath, out string ip, out string port))
            {
                if (string.IsNullOrWhiteSpace(ServerIp))
                    ServerIp = ip;
                if (string.IsNullOrWhiteSpace(ServerPort))
                    ServerPort = port;
            }
        }

        /// <summary>
        /// Fills only empty BugTrap fields from the local configOptions.xml.
        /// </summary>
        public void ApplyBugTrapLocalFallback(string appPath)
        {
            if (!string.IsNullOrWhiteSpace(BugTrapIp) && !string.IsNullOrWhiteSpace(BugTrapPort) && !string.IsNullOrWhiteSpace(BugTrapFolder))
                return;

            if (ConfigOptionsReader.TryReadBugTrap(appPath, out string ip, out string port, out string folder))
            {
                if (string.IsNullOrWhiteSpace(BugTrapIp) && !string.IsNullOrEmpty(ip))
                    BugTrapIp = ip;
                if (string.IsNullOrWhiteSpace(BugTrapPort) && !string.IsNullOrEmpty(port))
                    BugTrapPort = port;
                if (string.IsNullOrWhiteSpace(BugTrapFolder) && !string.IsNullOrEmpty(folder))
                    BugTrapFolder = folder;
            }
        }

        public static string SerializeToJson(BranchConfig config)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(BranchConfig)).WriteObject(stream, config);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
