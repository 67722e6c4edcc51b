using System.Net.Sockets;
using Android.App;
using Xunit;

public class ListenerTests : AppTest
{
    [Fact]
    public void J3_StartListensHelloAuthenticatesStopClosesThePort()
    {
        Launch();
        Host.Tap("RNCbutton");
        Host.Type("port", "8123");
        Host.Tap("StartButton");
        using (Peer client = Peer.Connect(8123))
        {
            Assert.StartsWith("HDServer v", client.Expect("HDServer v"));
            client.Expect("_DONGLE_REMOVED");
            Assert.Equal("RFCH 0 False", client.Expect("RFCH"));
            client.Send("HELLO");
            client.Expect("_DONGLE_REMOVED");
        }
        Host.Tap("StopButton");
        Assert.False(ServiceRuns);
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8123));
    }
}
