using System.Net;
using System.Net.Sockets;

namespace Ralvovel.Tests
{
    internal static class Ports
    {
        // A port on 127.0.0.1 that nothing listens on.
        internal static int Free()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
