using System.Net;
using System.Net.Sockets;

namespace LanmeLia.Agent.Tests;

/// <summary>The one member of the Agent tests' host that the linked MariaDbServer uses.</summary>
static class AgentHost
{
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
