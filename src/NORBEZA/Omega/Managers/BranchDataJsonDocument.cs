using System.Runtime.Serialization;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// The CDN's {branch}/data.json, as far as the launcher reads it.
    /// </summary>
    [DataContract]
    public class BranchDataJsonDocument
    {
        [DataMember(Name = "branchName")]
        public string BranchName { get; set; }

        [DataMember(Name = "serverIp")]
        public string ServerIp { get; set; }

        [DataMember(Name = "serverPort")]
        public string ServerPort { get; set; }

        [DataMember(Name = "gameFilesPrefix")]
        public string GameFilesPrefix { get; set; }
    }
}
