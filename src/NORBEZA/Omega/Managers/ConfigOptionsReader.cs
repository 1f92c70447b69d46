/*
 * Reads a server endpoint and BugTrap settings from a config_options XML document. The document is
 * either a configOptions.xml file in an application directory or XML text already downloaded,
 * which is what BuildYamlResolver passes in. Endpoints come from op elements under the
 * config_options root, and an op counts only if it has both ip and port. BugTrap settings come
 * from the first BUGTRAP element. Each method starts its out values as empty strings and turns
 * load, read or parse errors into a false return instead of an exception.
 */
using System;
using System.IO;
using System.Xml;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Reads launcher server endpoint from game client configOptions.xml (primary) with optional CDN fallback.
    /// </summary>
    public static class ConfigOptionsReader
    {
        public const string ConfigFileName = "configOptions.xml";

        public static bool TryReadServerEndpoint(string appPath, out string serverIp, out string serverPort)
        {
            serverIp = "";
            serverPort = "";
            // A blank appPath falls back to the application's base directory, and the file must
            // sit directly in that folder under ConfigFileName.
            if (string.IsNullOrWhiteSpace(appPath))
            {
                appPath = AppDomain.CurrentDomain.BaseDirectory;
            }

            var filePath = Path.Combine(appPath, ConfigFileName);
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                var doc = new XmlDocument();
                doc.Load(filePath);
                // Element names are case-sensitive and must sit directly under a config_options
                // root element; op elements anywhere else are ignored.
                var ops = doc.SelectNodes("/config_options/op");
                if (ops == null || ops.Count == 0)
                {
                    return false;
                }

                // The first op in document order with both attributes non-empty after trimming
                // wins.
                foreach (XmlNode op in ops)
                {
                    var ip = op.Attributes?["ip"]?.Value?.Trim() ?? "";
                    var port = op.Attributes?["port"]?.Value?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(port))
                    {
                        serverIp = ip;
                        serverPort = port;
                        return true;
                    }
                }

                // Reached only when no op had both values, so this always returns false, but it
                // leaves the first op's partial values in the outs. For example, ops ip="a" then
                // port="1" give serverIp "a", serverPort "" and false.
                var first = ops[0];
                serverIp = first.Attributes?["ip"]?.Value?.Trim() ?? "";
                serverPort = first.Attributes?["port"]?.Value?.Trim() ?? "";
                return !string.IsNullOrEmpty(serverIp) && !string.IsNullOrEmpty(serverPort);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the same op rule as TryReadServerEndpoint to XML text, but both outs stay empty
        /// on failure.
        /// </summary>
        public static bool TryParseServerEndpoint(string xmlContent, out string serverIp, out string serverPort)
        {
            serverIp = "";
            serverPort = "";
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                return false;
            }

            try
            {
                var doc = new XmlDocument();
                // Malformed XML throws here, and the catch turns it into false.
                doc.LoadXml(xmlContent);
                var ops = doc.SelectNodes("/config_options/op");
                if (ops == null || ops.Count == 0)
                {
                    return false;
                }

                foreach (XmlNode op in ops)
                {
                    var ip = op.Attributes?["ip"]?.Value?.Trim() ?? "";
                    var port = op.Attributes?["port"]?.Value?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(port))
                    {
                        serverIp = ip;
                        serverPort = port;
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryParseBugTrap(string xmlContent, out string bugTrapIp, out string bugTrapPort, out string bugTrapFolder)
        {
            bugTrapIp = "";
            bugTrapPort = "";
            bugTrapFolder = "";
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                return false;
            }

            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xmlContent);
                // Only the first BUGTRAP element is read, and other casings such as bugtrap do not
                // match.
                var node = doc.SelectSingleNode("/config_options/BUGTRAP");
                if (node == null)
                {
                    return false;
                }

                bugTrapIp = node.Attributes?["ip"]?.Value?.Trim() ?? "";
                bugTrapPort = node.Attributes?["port"]?.Value?.Trim() ?? "";
                bugTrapFolder = node.Attributes?["folder"]?.Value?.Trim() ?? "";
                // Succeeds if any one attribute is non-empty: BUGTRAP with only folder="logs"
                // returns true with an empty ip and port, so callers must check each value.
                return !string.IsNullOrEmpty(bugTrapIp) || !string.IsNullOrEmpty(bugTrapPort) || !string.IsNullOrEmpty(bugTrapFolder);
            }
            catch
            {
                return false;
            }
        }

        public static bool TryReadBugTrap(string appPath, out string bugTrapIp, out string bugTrapPort, out string bugTrapFolder)
        {
            bugTrapIp = "";
            bugTrapPort = "";
            bugTrapFolder = "";
            if (string.IsNullOrWhiteSpace(appPath))
            {
                appPath = AppDomain.CurrentDomain.BaseDirectory;
            }

            var filePath = Path.Combine(appPath, ConfigFileName);
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                // The whole file is read as text and handed to TryParseBugTrap, so both entry
                // points parse the same way; a read error returns false with empty outs.
                var xml = File.ReadAllText(filePath);
                return TryParseBugTrap(xml, out bugTrapIp, out bugTrapPort, out bugTrapFolder);
            }
            catch
            {
                return false;
            }
        }
    }
}
