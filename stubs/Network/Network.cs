// Stand-ins for two machines the app reaches over the network, both on 127.0.0.1:
// - the web portal, reached as an HTTP proxy: …/myip.php answers the caller's address, and
//   …/portcheck.php?port=N answers "N 1" when a TCP connect to the caller's address on N succeeds,
//   else "N 0";
// - a UPnP router: answers SSDP M-SEARCH, serves its description, keeps its port mappings and
//   prints each change, and answers SOAP fault 713 past the last entry.
// Usage: Network.exe [HTTP_PORT (8911)] [SSDP_ENDPOINT (127.0.0.1:1900)]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class NetworkStandIn : IDisposable
{
    const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";

    /// <summary>A router's port mapping: external port, protocol, internal client and port, description.</summary>
    public class Mapping
    {
        public int ExternalPort, InternalPort;
        public string Protocol, InternalClient, Description;

        public override string ToString()
        {
            return Protocol + " " + ExternalPort + " -> " + InternalClient + ":" + InternalPort + " \"" + Description + "\"";
        }
    }

    readonly TcpListener http;
    readonly UdpClient ssdp;
    readonly int httpPort;
    public readonly List<Mapping> Mappings = new List<Mapping>();

    public NetworkStandIn(int httpPort, string ssdpEndPoint)
    {
        this.httpPort = httpPort;
        http = new TcpListener(IPAddress.Loopback, httpPort);
        http.Start();
        string[] s = ssdpEndPoint.Split(':');
        ssdp = new UdpClient(new IPEndPoint(IPAddress.Parse(s[0]), int.Parse(s[1])));
        new Thread(AcceptLoop) { IsBackground = true }.Start();
        new Thread(SsdpLoop) { IsBackground = true }.Start();
    }

    static void Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        int port = args.Length > 0 ? int.Parse(args[0]) : 8911;
        string ssdp = args.Length > 1 ? args[1] : "127.0.0.1:1900";
        new NetworkStandIn(port, ssdp);
        Console.WriteLine("network stand-in: portal proxy http://127.0.0.1:" + port + ", router SSDP " + ssdp);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose()
    {
        http.Stop();
        ssdp.Close();
    }

    void SsdpLoop()
    {
        try
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                string search = Encoding.ASCII.GetString(ssdp.Receive(ref from));
                // Any M-SEARCH gets an answer whatever its ST; a UPnP device answers only for its
                // own types or ssdp:all.
                if (!search.StartsWith("M-SEARCH")) continue;
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: " + ServiceType
                    + "\r\nUSN: uuid:router-stand-in::" + ServiceType + "\r\nLOCATION: http://127.0.0.1:" + httpPort + "/rootDesc.xml\r\n\r\n");
                ssdp.Send(answer, answer.Length, from);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    void AcceptLoop()
    {
        try
        {
            while (true)
            {
                TcpClient client = http.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            string[] head = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (head[0].Split(' ').Length < 2) return;   // closed before a request
            var headers = head.Skip(1).Where(h => h.Contains(":")).ToDictionary(
                h => h.Substring(0, h.IndexOf(':')).Trim().ToUpperInvariant(), h => h.Substring(h.IndexOf(':') + 1).Trim());
            string length;
            byte[] body = new byte[headers.TryGetValue("CONTENT-LENGTH", out length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length; )
                read += stream.Read(body, read, body.Length - read);

            string target = head[0].Split(' ')[1];
            IPAddress caller = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            int status = 200;
            string type = "text/plain", answer;
            if (target.EndsWith("/myip.php"))
                answer = caller.ToString();
            else if (target.Contains("/portcheck.php?port="))
            {
                int port = int.Parse(Regex.Match(target, @"port=(\d+)").Groups[1].Value);
                answer = port + (CanConnect(caller, port) ? " 1" : " 0");
            }
            else if (target == "/rootDesc.xml")
            {
                type = "text/xml";
                answer = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>"
                    + "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><friendlyName>Router stand-in</friendlyName>"
                    + "<serviceList><service><serviceType>" + ServiceType + "</serviceType><controlURL>/ctl/IPConn</controlURL></service>"
                    + "</serviceList></device></root>";
            }
            else if (target == "/ctl/IPConn")
            {
                type = "text/xml";
                answer = Control(headers["SOAPACTION"].Trim('"').Split('#')[1], Encoding.UTF8.GetString(body), ref status);
            }
            else
            {
                status = 404;
                answer = "not found";
            }
            byte[] data = Encoding.UTF8.GetBytes(answer);
            // Mono's web client asks a proxy for Proxy-Connection: keep-alive and reads the answer's
            // Proxy-Connection, not Connection; without a close there, it may send a queued request
            // on this connection after it is closed, and that request fails.
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") + "\r\nContent-Type: " + type
                + "\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n");
            stream.Write(reply, 0, reply.Length);
            stream.Write(data, 0, data.Length);
        }
    }

    static string ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        int b;
        while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) != -1)
            head.Append((char)b);
        return head.ToString();
    }

    static bool CanConnect(IPAddress address, int port)
    {
        using (var probe = new TcpClient())
        {
            try { return probe.ConnectAsync(address, port).Wait(2000); }
            catch (AggregateException) { return false; }
        }
    }

    /// <summary>One SOAP action of the WANIPConnection service.</summary>
    string Control(string action, string request, ref int status)
    {
        Func<string, string> arg = name => Regex.Match(request, "<" + name + ">([^<]*)</" + name + ">").Groups[1].Value;
        string result = "";
        lock (Mappings)
        {
            if (action == "GetGenericPortMappingEntry")
            {
                int index = int.Parse(arg("NewPortMappingIndex"));
                if (index >= Mappings.Count) return Fault(713, "SpecifiedArrayIndexInvalid", ref status);
                Mapping m = Mappings[index];
                // Every entry reports enabled and a lease of 0, since AddPortMapping ignores
                // NewEnabled, NewLeaseDuration and NewRemoteHost; a UPnP router keeps what was
                // asked.
                result = "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + m.ExternalPort + "</NewExternalPort><NewProtocol>" + m.Protocol
                    + "</NewProtocol><NewInternalPort>" + m.InternalPort + "</NewInternalPort><NewInternalClient>" + m.InternalClient
                    + "</NewInternalClient><NewEnabled>1</NewEnabled><NewPortMappingDescription>" + m.Description
                    + "</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration>";
            }
            else if (action == "AddPortMapping")
            {
                var m = new Mapping
                {
                    ExternalPort = int.Parse(arg("NewExternalPort")), Protocol = arg("NewProtocol"),
                    InternalPort = int.Parse(arg("NewInternalPort")), InternalClient = arg("NewInternalClient"),
                    Description = arg("NewPortMappingDescription")
                };
                // Replaces a mapping of the same port and protocol even when another client holds
                // it; a UPnP router answers fault 718 ConflictInMappingEntry then.
                Mappings.RemoveAll(x => x.ExternalPort == m.ExternalPort && x.Protocol == m.Protocol);
                Mappings.Add(m);
                Console.WriteLine("router: added " + m);
            }
            else if (action == "DeletePortMapping")
            {
                Mapping m = Mappings.FirstOrDefault(x => x.ExternalPort == int.Parse(arg("NewExternalPort")) && x.Protocol == arg("NewProtocol"));
                if (m == null) return Fault(714, "NoSuchEntryInArray", ref status);
                Mappings.Remove(m);
                Console.WriteLine("router: deleted " + m);
            }
            else return Fault(401, "Invalid Action", ref status);
        }
        return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + action
            + "Response xmlns:u=\"" + ServiceType + "\">" + result + "</u:" + action + "Response></s:Body></s:Envelope>";
    }

    static string Fault(int code, string description, ref int status)
    {
        status = 500;
        return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>"
            + "<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">"
            + "<errorCode>" + code + "</errorCode><errorDescription>" + description + "</errorDescription></UPnPError></detail>"
            + "</s:Fault></s:Body></s:Envelope>";
    }
}
