using System;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Android.App;
using Android.Widget;
using SelreRex;
using Xunit;

public class ListenerTests : AppTest
{
    public ListenerTests() { Launch(); }

    [Fact]
    public void J3_StartListensHelloAuthenticatesStopClosesThePort()
    {
        StartListener(8123);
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

    [Fact]
    public void J3_APortOutsideTheRangeStopsTheService()
    {
        StartListener(100);
        Assert.False(ServiceRuns);
        foreach (string port in new[] { "70000", "" })
        {
            Host.Back();
            Host.Tap("RNCbutton");
            Host.Type("port", port);
            Host.Tap("StartButton");
            Assert.False(ServiceRuns);
        }
    }

    static bool Listening(int port)
    {
        try { new TcpClient("127.0.0.1", port).Close(); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void J5_TestPortsColoursEachPortByThePortalsAnswer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 8080);
        listener.Start();
        StartListener(8128);
        Host.Tap("TestPortsButton");
        foreach (int port in new[] { 80, 8080, 443, 22, 21, 25 })
        {
            string colour = Listening(port) ? "#00FF00" : "#FF0000";
            Eventually(() => Host.View("port" + port).Background == colour, "port" + port + " " + colour);
        }
        listener.Stop();
    }

    [Fact]
    public void J7_WhileTheServiceRunsBackLeavesAndLaunchReopensTheRunningMode()
    {
        StartListener(8124);
        Host.Back();
        Assert.Null(Host.Current);
        Launch();
        Assert.False(Host.View("StartButton").Enabled);
        Assert.True(Host.View("StopButton").Enabled);
        Assert.True(Host.View("TestPortsButton").Enabled);
        Host.Back();
        Assert.Null(Host.Current);
    }

    static string NotificationText() { return ((TextView)Host.Notifications.Shown[0].ContentView.Views[0]).Text; }

    [Fact]
    public void J8_TheNotificationShowsTheDongleStateAndTheRate()
    {
        StartListener(8125);
        Notification n = Host.Notifications.Shown[0];
        Assert.Equal("Please connect dongle.", NotificationText());
        Assert.Equal("sig_absent", Host.NameOf("drawable", n.Icon));
        Assert.Equal(256, ((ProgressBar)n.ContentView.Views[1]).Max);
        Android.Hardware.Usb.Dongle.Attach(true);
        Eventually(() => NotificationText() == "Dongle permissions acquired", "the one-time event");
        Eventually(() => NotificationText() == "0/256 SPS (rec: 0)", "the rate");
    }

    [Fact]
    public void J13_QueryDongleByeAndDialOut()
    {
        StartListener(8126);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using (Peer client = Peer.Connect(8126))
        {
            client.Send("HELLO");
            client.Expect("_DONGLE_REMOVED");
            client.Send("QUERYDONGLE");
            client.Expect("_DONGLE_REMOVED");
            client.Send("DIALOUT 127.0.0.1 " + ((IPEndPoint)listener.LocalEndpoint).Port);
            using (Peer dialled = Peer.Accept(listener))
            {
                dialled.Expect("HELLO");
                dialled.Expect("HDServer v");
            }
            client.Send("BYE");
            Assert.Throws<Xunit.Sdk.XunitException>(() => client.Expect("never"));
        }
        listener.Stop();
    }

    [Fact]
    public void J15_EverySecondTheServerStateIsInTheMemoryMappedFile()
    {
        StartListener(8127);
        using (Peer client = Peer.Connect(8127))
        {
            client.Send("HELLO");
            Eventually(() =>
            {
                using (var view = MemoryMappedFile.OpenExisting("HDServer").CreateViewStream())
                {
                    try
                    {
                        var state = (ServerState)new BinaryFormatter { Binder = new BindChanger() }.Deserialize(view);
                        return state.port == 8127 && state.nclients == 1;
                    }
                    catch (SerializationException) { return false; } // zeros until the first second has passed
                }
            }, "a server state with one client");
        }
    }

    [Fact]
    public void J16_ConnectCallbackSendsUpnpOrAsksForTheServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.BeginConnect("127.0.0.1", port, DorveLix.MainActivity.connectCallback, socket);
        using (Peer server = Peer.Accept(listener))
            Assert.Equal("UPNP", server.Expect("UPNP"));
        listener.Stop();

        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.BeginConnect("127.0.0.1", port, DorveLix.MainActivity.connectCallback, socket);
        Eventually(() => Toast.LastShown == "Please start server first.", "the toast");
    }
}
