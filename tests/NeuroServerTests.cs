using System.Linq;
using System.Net;
using System.Net.Sockets;
using Android.Hardware.Usb;
using BrabeZa;
using DorveLix;
using Xunit;

public class NeuroServerTests : AppTest
{
    static byte[] Sample(int nasal, int ppg)
    {
        var buf = new byte[40];
        buf[11] = (byte)(nasal >> 8); buf[12] = (byte)nasal;
        buf[27] = (byte)(ppg >> 8); buf[28] = (byte)ppg;
        return buf;
    }

    [Fact]
    public void StepsInNasalAndPpgAreRemoved()
    {
        var ns = new NeuroServer();
        var outputs = new[] { 1000, 1500, 1510 }.Select(raw => ns.GetNeuroServerOutput(Sample(raw, raw)).Split(' ')).ToArray();
        Assert.Equal(new[] { "1000", "1000", "1010" }, outputs.Select(o => o[8]));   // nasal
        Assert.Equal(new[] { "1000", "1000", "1010" }, outputs.Select(o => o[5]));   // PPG
    }

    [Fact]
    public void HeaderFieldsStandAtTheirEdfOffsets()
    {
        string h = new NeuroServer().GetHeaderString();
        Assert.Equal(256 + 6 * 256, h.Length);
        Assert.StartsWith("Startdate 12-Jan-2018", h.Substring(88, 80));
        Assert.Equal("12.01.18", h.Substring(168, 8));
        Assert.Equal("10.58.15", h.Substring(176, 8));
        Assert.Equal("512     ", h.Substring(184, 8));
        Assert.Equal(new string(' ', 44), h.Substring(192, 44));
        Assert.Equal("-1      ", h.Substring(236, 8));
        Assert.Equal("1       ", h.Substring(244, 8));
        Assert.Equal("6   ", h.Substring(252, 4));
        Assert.Equal("EEG L".PadRight(16), h.Substring(256, 16));
        Assert.Equal("Nasal".PadRight(16), h.Substring(256 + 5 * 16, 16));
        Assert.Equal("256     ", h.Substring(256 + 6 * 216, 8));
    }

    [Fact]
    public void J14_ANeuroServerPeerGetsTheHeaderThenOneLinePerPacket()
    {
        Launch();
        Dongle.Attach(true);
        StartListener(8141);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Assert.True(Globals.server.AddOutboundSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, true));
        using (Peer neuroServer = Peer.Accept(listener))
        {
            Assert.Equal("eeg", neuroServer.Expect("eeg"));
            Assert.Equal("setheader " + new NeuroServer().GetHeaderString(), neuroServer.Expect("setheader "));
            Dongle.Send(Report(0));
            Dongle.Send(Report(1));
            Assert.StartsWith("! 1 6 ", neuroServer.Expect("!"));
            string line = neuroServer.Expect("!");
            Assert.StartsWith("! 2 6 ", line);
            Assert.Equal(3 + 6, line.Split(' ').Length);   // six values for the six signals
        }
        listener.Stop();
    }
}
