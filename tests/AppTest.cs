using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Hardware.Usb;
using BrabeZa;
using Xunit;

// The app's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test drives the app through the Android stand-in as a user would; afterwards every
/// service is stopped, every activity closed and the dongle pulled out.
/// </summary>
public abstract class AppTest : IDisposable
{
    protected const int PortalPort = 18911;
    protected const string SsdpEndPoint = "127.0.0.1:11900";
    protected static readonly NetworkStandIn Network;

    static AppTest()
    {
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + PortalPort);
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        Environment.SetEnvironmentVariable("UPNP_SSDP_ENDPOINT", SsdpEndPoint);
        Network = new NetworkStandIn(PortalPort, SsdpEndPoint);
        // The servers of earlier tests keep their timers on the thread pool; more threads from the
        // start keep the app's UPnP and web tasks from waiting behind them.
        ThreadPool.SetMinThreads(32, 32);
    }

    protected static bool ServiceRuns
    {
        get { return ((ActivityManager)Application.Context.GetSystemService(Android.Content.Context.ActivityService)).GetRunningServices(10).Count > 0; }
    }

    /// <summary>A dongle report carrying one packet: byte 0 = 1, bytes 1..40 the packet.</summary>
    protected static byte[] Report(params byte[] packet)
    {
        var report = new byte[41];
        report[0] = 1;
        Array.Copy(packet, 0, report, 1, packet.Length);
        return report;
    }

    protected static Activity Launch() { return Host.Launch(typeof(DorveLix.MainActivity).Assembly); }

    /// <summary>From the main screen: the listener screen, the port, the NAT checkbox, Start.</summary>
    protected static void StartListener(int port, bool nat = false)
    {
        Host.Tap("RNCbutton");
        Host.Type("port", port.ToString());
        if (nat != DorveLix.Globals.checkBoxNat) Host.Tap("checkBoxNat");
        Host.Tap("StartButton");
    }

    public virtual void Dispose()
    {
        Host.Reset();
        Dongle.Unplug();
        // The app's static state starts as in a new process: the service keeps the last dongle state.
        typeof(DorveLix.BrabeZa).GetField("usb_attached", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        // The USB read thread never ends; in the background it lets the test run exit.
        var usbThread = (Thread)typeof(USBHIDLink).GetField("myThread", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        if (usbThread != null) usbThread.IsBackground = true;
    }

    /// <summary>Waits up to five seconds for a condition that another thread makes true.</summary>
    protected static void Eventually(Func<bool> condition, string what)
    {
        DateTime end = DateTime.Now.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }

    /// <summary>A peer of HDServer on 127.0.0.1 that reads its lines.</summary>
    protected sealed class Peer : IDisposable
    {
        readonly TcpClient client;
        readonly StreamReader reader;
        public readonly List<string> Lines = new List<string>();

        public Peer(TcpClient client)
        {
            this.client = client;
            client.ReceiveTimeout = 5000;
            reader = new StreamReader(client.GetStream());
        }

        public static Peer Connect(int port) { return new Peer(new TcpClient("127.0.0.1", port)); }

        /// <summary>Accepts the one connection that the app dials to the listener.</summary>
        public static Peer Accept(TcpListener listener)
        {
            var accept = listener.AcceptTcpClientAsync();
            if (!accept.Wait(10000)) throw new Xunit.Sdk.XunitException("the app did not dial in");
            return new Peer(accept.Result);
        }

        public void Send(string line)
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes(line + "\r\n");
            client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>Reads lines until one starts with the text; returns it.</summary>
        public string Expect(string start)
        {
            string line;
            do
            {
                try { line = reader.ReadLine(); }
                catch (IOException) { line = null; }
                if (line == null) throw new Xunit.Sdk.XunitException("no line starting \"" + start + "\" in: " + string.Join(" | ", Lines));
                Lines.Add(line);
            } while (!line.StartsWith(start));
            return line;
        }

        public void Dispose() { client.Close(); }
    }
}
