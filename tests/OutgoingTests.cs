using System.Net;
using System.Net.Sockets;
using Android.App;
using Xunit;

public class OutgoingTests : AppTest
{
    static void Connect(int port)
    {
        Launch();
        Host.Tap("MNCbutton");
        Host.Type("ip", "127.0.0.1");
        Host.Type("port", port.ToString());
        Host.Tap("ConnectButton");
    }

    [Fact]
    public void J6_TheAppDialsOutAndThePeersHelloAuthenticatesIt()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Connect(((IPEndPoint)listener.LocalEndpoint).Port);
        using (Peer pc = Peer.Accept(listener))
        {
            pc.Expect("HELLO");
            pc.Expect("HDServer v");
            pc.Expect("_DONGLE_REMOVED");
            pc.Expect("RFCH 0");
            pc.Send("HELLO");
            pc.Expect("_DONGLE_REMOVED");
            Assert.False(Host.View("ConnectButton").Enabled);
            Host.Tap("DisconnectButton");
            Assert.False(ServiceRuns);
        }
        listener.Stop();
    }

    [Fact]
    public void J6_ADialThatFailsStopsTheService()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Connect(port);
        Assert.False(ServiceRuns);
        Host.Back();
        Host.Tap("MNCbutton");
        Host.Type("port", "");
        Host.Tap("ConnectButton");
        Assert.False(ServiceRuns);
    }
}
