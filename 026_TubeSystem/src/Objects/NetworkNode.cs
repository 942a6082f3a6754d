using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TubeSystem.Objects
{
    /// <summary>
    /// A folder path whose UNC server name is resolved to its IP address once (\\server\share
    /// becomes \\10.0.0.5\share), so that later accesses don't wait on name resolution. Local
    /// paths, and servers that can't be resolved, stay as given.
    /// </summary>
    public class NetworkNode
    {
        public NetworkNode(string uncPath)
        {
            UNCPath = uncPath;
            UNCIPPath = Resolve(uncPath);
        }

        public string UNCPath { get; }

        public string UNCIPPath { get; }

        private static string Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\"))
                return path;
            var end = path.IndexOf('\\', 2);
            var host = end < 0 ? path.Substring(2) : path.Substring(2, end - 2);
            if (IPAddress.TryParse(host, out _))
                return path;
            try
            {
                var address = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return address == null ? path : @"\\" + address + (end < 0 ? string.Empty : path.Substring(end));
            }
            catch (SocketException)
            {
                return path;
            }
        }
    }
}
