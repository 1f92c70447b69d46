/*
 * Carries one server configuration snapshot as four strings (address, port, status and branch) in
 * an EventArgs payload; the constructor stores each argument unchanged, so nulls pass through.
 */
using System;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Event args for server configuration changes
    /// </summary>
    public class ServerConfigEventArgs : EventArgs
    {
        public string Ip { get; set; }
        public string Port { get; set; }
        public string Status { get; set; }
        public string Branch { get; set; }

        public ServerConfigEventArgs(string ip, string port, string status, string branch)
        {
            Ip = ip;
            Port = port;
            Status = status;
            Branch = branch;
        }
    }
}
