using System.Net;
using System.Net.Sockets;

namespace CymeRex.Tests;

/// <summary>What the tests need to start the loopback stand-ins in stubs/.</summary>
internal static class TestHost
{
    /// <summary>A loopback TCP port that was free a moment ago.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The checkout's root: the folder holding CymeRex.slnx above the test binaries.</summary>
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "CymeRex.slnx"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("CymeRex.slnx not found above " + AppContext.BaseDirectory);
    }
}
