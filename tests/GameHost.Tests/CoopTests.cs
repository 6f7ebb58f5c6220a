using System.Net;
using System.Net.Sockets;

namespace GameHost.Tests;

public class CoopTests
{
    [Fact]
    public void Two_hosts_complete_the_handshake_and_pass_a_message()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();

        using var host = Host.Start(Host.NewDir(), "--frames", "3000", "--host", port);
        var hostLog = host.StandardOutput.ReadToEndAsync();
        var (code, clientLog) = Host.Run(Host.NewDir(), "--frames", "900", "--join", port);
        Assert.True(host.WaitForExit(120_000));

        Assert.Equal(0, code);
        Assert.Equal(0, host.ExitCode);
        Assert.Contains("[Net] Co-op session started: host #1", hostLog.Result);
        Assert.Contains("[Net] Player 2 runs SOD API", hostLog.Result);
        Assert.Contains("[Net] Co-op session started: client #2", clientLog);
        Assert.Contains("[Net] Player 1 runs SOD API", clientLog);
        // The host's settings reach the client as a SOD API net message.
        Assert.Contains("Host settings received", clientLog);
    }
}
