using System;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Hardware.Usb;
using Android.Widget;
using DorveLix;
using SelreRex;
using Xunit;

public class DongleTests : AppTest
{
    public DongleTests() { Launch(); }

    static Peer StartWithClient(int port)
    {
        StartListener(port);
        Peer client = Peer.Connect(port);
        client.Expect("RFCH");
        client.Send("HELLO");
        client.Expect("_DONGLE_");   // authenticated: broadcasts reach the client from now on
        return client;
    }

    static string Hex(byte[] report) { return BitConverter.ToString(report); }

    static string[] WrittenReports()
    {
        lock (Dongle.Written) return Dongle.Written.Select(r => Hex(r.Take(4).ToArray())).ToArray();
    }

    static readonly string[] InitRF = { "03-00-FF-FF", "02-09-18-20", "02-29-F8-00", "02-28-20-47", "02-20-10-00", "43-01-00-0B", "45-FF-FF-FF" };

    [Fact]
    public void J9_AttachInitialisesTheDongleAndDetachTellsTheClients()
    {
        using (Peer client = StartWithClient(8131))
        {
            Dongle.Attach(true);
            client.Expect("_DONGLE_INSERTED");
            Assert.Equal(InitRF, WrittenReports());
            Dongle.Detach();
            client.Expect("_DONGLE_REMOVED");
        }
        Host.Tap("StopButton");
        Dongle.Attach(true);   // reaches no stopped service
    }

    [Fact]
    public void J9_PermissionGrantedLaterOpensTheLink()
    {
        Dongle.Attach(false);
        using (Peer client = StartWithClient(8132))
        {
            Assert.Empty(WrittenReports());
            Dongle.Grant(UsbReceiver.ACTION_USB_PERMISSION);
            Assert.Equal(InitRF, WrittenReports());
            client.Send("QUERYDONGLE");
            client.Expect("_DONGLE_INSERTED");
            Dongle.Send(Report(0));
            client.Expect("D01.");
            Eventually(() => Regex.IsMatch(NotificationText(), @"^\d+/256 SPS"), "the rate, not a request to connect the dongle");
        }
    }

    static string NotificationText() { return ((TextView)Host.Notifications.Shown[0].ContentView.Views[0]).Text; }

    [Fact]
    public void J8_ADonglePluggedInBeforeConnectShowsTheRate()
    {
        Dongle.Attach(true);
        using (Peer client = StartWithClient(8133))
        {
            Assert.Equal("0/256 SPS (rec: 0)", NotificationText());
            for (byte i = 0; i < 3; i++) Dongle.Send(Report(i));
            Eventually(() => NotificationText() == "3/256 SPS (rec: 0)", "three samples in the last second");
            Assert.Equal("sig0", Host.NameOf("drawable", Host.Notifications.Shown[0].Icon));
        }
    }

    [Fact]
    public void J10_PacketsStreamAsUnpackedLinesAndGapsAreRebuiltOrInterpolated()
    {
        Dongle.Attach(true);
        using (Peer client = StartWithClient(8134))
        {
            var unpacker = new PacketUnpacker();
            for (byte i = 0; i < 3; i++)
            {
                byte[] packet = { i, 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0, 0x11, 0x22, 0x33, 0x44, 0x55 };
                Dongle.Send(Report(packet));
                Assert.Equal("D01." + Hex(unpacker.UnpackBuffer(Report(packet).Skip(1).ToArray())), client.Expect("D01."));
            }
            // 2 then 6: three rebuilt packets and the received one, each marked 10.
            Dongle.Send(Report(6));
            for (int i = 0; i < 4; i++) Assert.StartsWith("D01.0A-", client.Expect("D01."));
            // 6 then 20: seven interpolated packets (11), six rebuilt and the received one.
            Dongle.Send(Report(20));
            string[] kinds = Enumerable.Range(0, 14).Select(i => client.Expect("D01.").Substring(4, 2)).ToArray();
            Assert.Equal(Enumerable.Repeat("0B", 7).Concat(Enumerable.Repeat("0A", 7)), kinds);
            Eventually(() => NotificationText().StartsWith("21/256 SPS (rec: 11)"), "the rate with the rebuilt packets");
        }
    }

    [Fact]
    public void J11_IdleModeSendAckNackBurstAndStop()
    {
        Dongle.Attach(true);
        using (Peer client = StartWithClient(8135))
        {
            lock (Dongle.Written) Dongle.Written.Clear();
            client.Send("IDLEMODE_SENDBYTES 2 5 100 0 AA-BB");
            Assert.Equal("IDLEMODE_TRYSENDBYTES 5 1", client.Expect("IDLEMODE_TRYSENDBYTES"));
            Assert.Equal("IDLEMODE_SENTBYTES 5", client.Expect("IDLEMODE_SENTBYTES"));
            lock (Dongle.Written)
                Assert.Equal("39-05-02-AA-BB-" + string.Join("-", Enumerable.Repeat("FF", 36)), Hex(Dongle.Written[0]));
            Assert.Equal("IDLEMODE_TRYSENDBYTES 5 0", client.Expect("IDLEMODE_TRYSENDBYTES"));
            Assert.Equal("IDLEMODE_NACKBYTES 5", client.Expect("IDLEMODE_NACKBYTES"));

            client.Send("IDLEMODE_SENDBYTES 3 6 5000 0 CC");
            client.Expect("IDLEMODE_SENTBYTES 6");
            Dongle.Send(Report(253, 3, 6, 0xDE, 0xAD));
            Assert.Equal("IDLEMODE_ACKBYTES 6 DE-AD", client.Expect("IDLEMODE_ACKBYTES"));

            lock (Dongle.Written) Dongle.Written.Clear();
            client.Send("IDLEMODE_SENDBYTES 3 7 5000 3 CC");
            client.Expect("IDLEMODE_SENTBYTES 7");
            Assert.Equal(3, WrittenReports().Count(r => r.StartsWith("39-07")));
            client.Send("IDLEMODE_STOPRETRY 7");
            client.Send("QUERYDONGLE");
            client.Expect("_DONGLE_INSERTED");
            Dongle.Send(Report(253, 2, 7, 0x01));
            Dongle.Send(Report(252));
            client.Expect("DEBUG");
            Assert.DoesNotContain(client.Lines, l => l.StartsWith("IDLEMODE_ACKBYTES 7"));
        }
    }

    [Fact]
    public void J12_LiveModeSendAckSentCancelAndStop()
    {
        Dongle.Attach(true);
        using (Peer client = StartWithClient(8136))
        {
            lock (Dongle.Written) Dongle.Written.Clear();
            client.Send("LIVEMODE_SENDBYTES 2 7 100 CC");
            Assert.Equal("LIVEMODE_TRYSENDBYTES 7 1", client.Expect("LIVEMODE_TRYSENDBYTES"));
            Assert.Equal(new[] { "42-07-01-CC" }, WrittenReports());
            var ack = new byte[40];
            ack[0] = 3;
            ack[13] = 7;
            ack[28] = 0x40 | 7;
            Dongle.Send(Report(ack));
            Assert.Equal("LIVEMODE_SENTBYTES 7", client.Expect("LIVEMODE_SENTBYTES"));
            Assert.Equal("LIVEMODE_ACKBYTES 7", client.Expect("LIVEMODE_ACKBYTES"));

            client.Send("LIVEMODE_SENDBYTES 5 8 100 DD");
            client.Expect("LIVEMODE_TRYSENDBYTES 8 4");
            System.Threading.Thread.Sleep(150);
            Dongle.Send(Report(4));
            client.Expect("LIVEMODE_TRYSENDBYTES 8 3");
            lock (Dongle.Written) Dongle.Written.Clear();
            client.Send("LIVEMODE_STOPRETRY 8");
            client.Send("LIVEMODE_CANCELSEND");
            Eventually(() => WrittenReports().Length == 2, "two cancel reports");
            Assert.All(WrittenReports(), r => Assert.Equal("47-FF-FF-FF", r));
        }
    }

    [Fact]
    public void J13_DebugAndStrangePacketsAreBroadcast()
    {
        Dongle.Attach(true);
        using (Peer client = StartWithClient(8137))
        {
            Dongle.Send(Report(252, (byte)'h', (byte)'i'));
            Assert.StartsWith("DEBUG: hi", client.Expect("DEBUG"));
            Dongle.Send(Report(254, 1));
            Assert.StartsWith("Strange packet received! FE-01-00", client.Expect("Strange packet"));
        }
    }

    [Fact]
    public void PacketCounterWrapsAt252AndGapsCountMissedPackets()
    {
        Dongle.Attach(true);
        using (Peer client = StartWithClient(8138))
        {
            int Lines(byte counter)
            {
                int before = client.Lines.Count;
                Dongle.Send(Report(counter));
                Dongle.Send(Report(252));
                client.Expect("DEBUG");
                return client.Lines.Skip(before).Count(l => l.StartsWith("D01."));
            }
            Assert.Equal(252, Lines(251));   // from the start (-1) to 251
            Assert.Equal(1, Lines(0));       // 251 wraps to 0
            Assert.Equal(3, Lines(3));
            Assert.StartsWith("D01.01-", client.Lines.Last(l => l.StartsWith("D01.01-")));
        }
    }

    [Fact]
    public void RetriableMessagesWaitRetryMsAndNackAfterTheLastRetry()
    {
        Dongle.Attach(true);
        using (Peer client = StartWithClient(8139))
        {
            var msgs = new System.Collections.Generic.List<BrabeZa.RetriableMessage>();
            Globals.server.AddRetriableMessage(msgs, 2, 9, 300, 0, new byte[] { 1 });
            lock (Dongle.Written) Dongle.Written.Clear();
            Globals.server.ProcessRetriableMessages(msgs, false);
            Globals.server.ProcessRetriableMessages(msgs, false);
            Assert.Single(WrittenReports());
            System.Threading.Thread.Sleep(350);
            Globals.server.ProcessRetriableMessages(msgs, false);
            Globals.server.ProcessRetriableMessages(msgs, false);
            Assert.Equal(2, WrittenReports().Length);
            Assert.Single(msgs);
            System.Threading.Thread.Sleep(350);
            Globals.server.ProcessRetriableMessages(msgs, false);
            Assert.Empty(msgs);
            client.Expect("IDLEMODE_NACKBYTES 9");
        }
    }

    [Fact]
    public void ChannelsAboveClampTo78AndSkipWrapsToZero()
    {
        Dongle.Attach(true);
        using (StartWithClient(8140))
        {
            Globals.usbHidLink.RF8935SetChannel(100);
            Assert.Equal(78, Globals.usbHidLink.channel);
            Globals.usbHidLink.SkipNextChannel();
            Assert.Equal(0, Globals.usbHidLink.channel);
            Assert.Equal(new[] { "03-4E-FF-FF", "03-00-FF-FF" }, WrittenReports().Skip(WrittenReports().Length - 2));
        }
    }
}
