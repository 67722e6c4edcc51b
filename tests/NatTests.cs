using System;
using System.Linq;
using Android.App;
using Xunit;

public class NatTests : AppTest
{
    public NatTests() { Launch(); }

    static string[] Mappings()
    {
        lock (Network.Mappings) return Network.Mappings.Select(m => m.ToString()).OrderBy(m => m).ToArray();
    }

    [Fact]
    public void J4_NatMapsTheRouterPortsAndStopDeletesThem()
    {
        // The last test's StopServer cleared HypnoServer mappings in the background; let it finish.
        System.Threading.Thread.Sleep(2000);
        lock (Network.Mappings)
            Network.Mappings.Add(new NetworkStandIn.Mapping { ExternalPort = 9999, Protocol = "TCP", InternalClient = "127.0.0.1", InternalPort = 9999, Description = "Other" });
        StartListener(8129, true);
        string[] expected = new[] { 80, 8080, 443, 22, 21, 25 }
            .Select(p => "TCP " + p + " -> 127.0.0.1:8129 \"HypnoServer\"")
            .Concat(new[] { "TCP 9999 -> 127.0.0.1:9999 \"Other\"" }).OrderBy(m => m).ToArray();
        Eventually(() => Mappings().SequenceEqual(expected), "the six mappings");
        Host.Tap("StopButton");
        Eventually(() => Mappings().SequenceEqual(new[] { "TCP 9999 -> 127.0.0.1:9999 \"Other\"" }), "only the other mapping");
        lock (Network.Mappings) Network.Mappings.Clear();
    }

    [Fact]
    public void J4_WithNoRouterTheServerStartsAndStops()
    {
        Environment.SetEnvironmentVariable("UPNP_SSDP_ENDPOINT", "127.0.0.1:11901");
        try
        {
            StartListener(8130, true);
            using (Peer client = Peer.Connect(8130)) client.Expect("RFCH");
            Host.Tap("StopButton");
            Assert.False(ServiceRuns);
            Assert.Empty(Network.Mappings);
        }
        finally { Environment.SetEnvironmentVariable("UPNP_SSDP_ENDPOINT", SsdpEndPoint); }
    }
}
