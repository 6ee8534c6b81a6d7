/*
 * Exercises HostingSetup, RendezvousClient and NatPmpClient on a test network where the router and
 * the join-code service can be reached. mappings.json in the run folder shows the router's current
 * forwardings, and a file named upnp-off turns its UPnP off so the NAT-PMP path is taken. The
 * first test follows one hosting session from mapping and registration through resume, diagnosis
 * and close. The second maps over NAT-PMP, and the third calls NatPmpClient's private IsSuccess by
 * reflection.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace VelteDor.Launcher.Tests;

/// <summary>Runs inside the test network: the router and the join-code service are the stand-ins.</summary>
public sealed class HostingTests
{
    /// <summary>
    /// An environment variable can override the service URL.
    /// </summary>
    private static readonly string RendezvousUrl = Environment.GetEnvironmentVariable("ZEROG_RENDEZVOUS_URL") ?? "http://203.0.113.10:8003";

    /// <summary>
    /// Includes the trailing comma in the match, so a longer port such as 185550 would not count as
    /// 18555.
    /// </summary>
    private static bool Mapped(int port)
        => File.ReadAllText(Path.Combine(Support.RunDir, "mappings.json")).Contains($"\"externalPort\": {port},");

    [Fact]
    public void HostingMapsThePortGetsACodeThatSurvivesARestartAndOffRemovesTheMapping()
    {
        const int port = 18555;
        // A plain TCP listener on the port gives the service's probe something to connect to
        // through the forwarding.
        var gateway = new TcpListener(IPAddress.Any, port);
        gateway.Start();
        try
        {
            var rendezvous = new RendezvousClient { BaseUrl = RendezvousUrl };
            var hosting = new HostingSetup { Rendezvous = rendezvous };

            var report = hosting.Detect(port, 28555, "Hosting test", serverRunning: false);
            Assert.True(report.RouterMapped, report.RouterNote);
            Assert.True(Mapped(port));
            Assert.Equal("10.77.0.2", report.LanAddress);
            Assert.Equal("203.0.113.1", report.PublicAddress);
            Assert.Matches("^[A-Z]{3,6}-[A-Z0-9]{2,4}-[A-Z0-9]{2,4}$", report.JoinCode);
            // The service reached the gateway through the router's forwarding.
            Assert.Equal(HostingSetup.HostingMethod.PortForwarded, report.Method);
            Assert.True(report.NatIsPunchable, report.NatNote);

            var relaunched = new RendezvousClient { BaseUrl = RendezvousUrl };
            // A second client resumed with the saved id, secret and display code shows the same
            // join code.
            Assert.True(relaunched.Resume(rendezvous.ServerId!, rendezvous.Secret!, rendezvous.DisplayCode, out var error), error);
            Assert.Equal(report.JoinCode, relaunched.DisplayCode);

            Assert.True(hosting.Diagnose(port, serverRunning: false, acceptsOutsideConnections: true).RouterMapped);

            // Without the service, a mapping that the probe could not confirm is no route friends can take.
            var alone = new HostingSetup().Detect(port, 28555, "Hosting test", serverRunning: true);
            Assert.True(alone.RouterMapped, alone.RouterNote);
            Assert.Equal(HostingSetup.Reachability.NotConfirmed, alone.Reachable);
            Assert.Equal(HostingSetup.HostingMethod.Blocked, alone.Method);

            // Close removes the forwarding, which is checked in mappings.json.
            Assert.True(hosting.Close(port, out var note), note);
            Assert.False(Mapped(port));

            rendezvous.Unregister();
            // After Unregister, the same credentials can no longer resume.
            Assert.False(relaunched.Resume(relaunched.ServerId!, relaunched.Secret!, relaunched.DisplayCode, out error));
        }
        finally
        {
            gateway.Stop();
        }
    }

    [Fact]
    public void WithoutUpnpTheRouterForwardsThroughNatPmpAndClosingRemovesIt()
    {
        const int port = 18556;
        var off = Path.Combine(Support.RunDir, "upnp-off");
        // The file exists only for this test and is deleted in finally, so other tests find UPnP
        // on.
        File.WriteAllText(off, string.Empty);
        try
        {
            var hosting = new HostingSetup { Rendezvous = new RendezvousClient { BaseUrl = RendezvousUrl } };
            var report = hosting.Detect(port, 28556, "NAT-PMP test", serverRunning: false);
            Assert.True(report.RouterMapped, report.RouterNote);
            // The note names the protocol that made the mapping.
            Assert.Contains("(NAT-PMP)", report.RouterNote);
            Assert.Equal("203.0.113.1", report.PublicAddress);
            // Nothing listens on the port, so only the introduction is left.
            Assert.Equal(HostingSetup.HostingMethod.HolePunch, report.Method);
            Assert.True(Mapped(port));
            hosting.Rendezvous!.Unregister();

            Assert.True(hosting.Close(port, out var note), note);
            Assert.False(Mapped(port));
        }
        finally
        {
            File.Delete(off);
        }
    }

    [Fact]
    public void NatPmpResultCodesBecomeSentences()
    {
        // IsSuccess takes the answer bytes, the request op and an out message, so the message is
        // read back from args[2] after Invoke.
        var isSuccess = typeof(NatPmpClient).GetMethod("IsSuccess", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Check(byte op, byte answeredOp, int result)
        {
            // Builds a 4-byte answer of version 0, the answered op, and the result code high byte
            // first. For example, result 9 gives 0, op, 0, 9.
            object?[] args = [new byte[] { 0, answeredOp, (byte)(result >> 8), (byte)result }, op, null];
            var ok = (bool)isSuccess.Invoke(null, args)!;
            return ok ? "ok" : (string)args[2]!;
        }

        // The answered op must be the request op plus 128, so 2 is answered by 130. Anything else
        // is reported as an answer to a different request.
        Assert.Equal("ok", Check(2, 130, 0));
        Assert.Equal("The router answered a different request than the one that was sent.", Check(2, 129, 0));
        // Result 2 gets its own sentence, while other codes such as 9 get the general refusal with
        // the number.
        Assert.StartsWith("The router refuses port forwarding requests (error 2).", Check(2, 130, 2));
        Assert.Equal("The router refused the request (error 9).", Check(1, 129, 9));
    }
}
