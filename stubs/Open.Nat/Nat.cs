// Working replacement for the Open.NAT library, written from HDServer's calls: it finds a UPnP
// Internet gateway by SSDP and lists, adds and deletes its TCP port mappings over SOAP.
// M-SEARCH goes to the UPNP_SSDP_ENDPOINT setting (host:port), else to the standard multicast group.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Open.Nat
{
    public enum PortMapper { Pmp = 1, Upnp = 2 }

    public enum Protocol { Tcp, Udp }

    public class Mapping
    {
        public Mapping(Protocol protocol, int privatePort, int publicPort, string description)
        {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Description = description;
        }

        public Protocol Protocol { get; private set; }
        public int PrivatePort { get; private set; }
        public int PublicPort { get; private set; }
        public string Description { get; private set; }
    }

    public class NatDiscoverer
    {
        const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";

        /// <summary>Searches until the token is cancelled; the task then fails.</summary>
        public Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
        {
            CancellationToken token = cancellationTokenSource.Token;
            return Task.Run(() =>
            {
                IPEndPoint ssdp = SsdpEndPoint();
                using (var udp = new UdpClient(ssdp.AddressFamily))
                {
                    udp.Client.ReceiveTimeout = 100;
                    byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n"
                        + "MAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + ServiceType + "\r\n\r\n");
                    udp.Send(search, search.Length, ssdp);
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        string answer;
                        try { answer = Encoding.ASCII.GetString(udp.Receive(ref from)); }
                        catch (SocketException) { continue; }
                        string location = answer.Split(new[] { "\r\n" }, StringSplitOptions.None)
                            .Where(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                            .Select(l => l.Substring(9).Trim()).FirstOrDefault();
                        if (location != null) return Describe(new Uri(location), token);
                    }
                }
            }, token);
        }

        static IPEndPoint SsdpEndPoint()
        {
            string setting = Environment.GetEnvironmentVariable("UPNP_SSDP_ENDPOINT");
            if (string.IsNullOrEmpty(setting)) return new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
            string[] parts = setting.Split(':');
            return new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
        }

        /// <summary>Reads the device description for the WANIPConnection service's control URL.</summary>
        static NatDevice Describe(Uri location, CancellationToken token)
        {
            var request = WebRequest.Create(location);
            request.Proxy = null;
            XDocument description;
            using (var response = request.GetResponse())
                description = XDocument.Load(response.GetResponseStream());
            XElement service = description.Descendants().First(e => e.Name.LocalName == "service"
                && e.Elements().Any(c => c.Name.LocalName == "serviceType" && c.Value == ServiceType));
            string control = service.Elements().First(c => c.Name.LocalName == "controlURL").Value;

            // The address of this machine on the route toward the router.
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(location.Host, location.Port);
                return new UpnpNatDevice(new Uri(location, control), ((IPEndPoint)probe.LocalEndPoint).Address);
            }
        }
    }

    public abstract class NatDevice
    {
        public abstract Task<IEnumerable<Mapping>> GetAllMappingsAsync();
        public abstract Task CreatePortMapAsync(Mapping mapping);
        public abstract Task DeletePortMapAsync(Mapping mapping);
    }

    class UpnpNatDevice : NatDevice
    {
        const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
        readonly Uri control;
        readonly IPAddress localAddress;

        public UpnpNatDevice(Uri control, IPAddress localAddress)
        {
            this.control = control;
            this.localAddress = localAddress;
        }

        /// <summary>Asks for entry 0, 1, 2… until the router answers with a SOAP fault.</summary>
        public override Task<IEnumerable<Mapping>> GetAllMappingsAsync()
        {
            return Task.Run(() =>
            {
                var mappings = new List<Mapping>();
                for (int i = 0; ; i++)
                {
                    XElement entry;
                    try { entry = Soap("GetGenericPortMappingEntry", "NewPortMappingIndex", i); }
                    catch (WebException) { return (IEnumerable<Mapping>)mappings; }
                    Func<string, string> arg = name => entry.Descendants().First(e => e.Name.LocalName == name).Value;
                    mappings.Add(new Mapping(arg("NewProtocol") == "UDP" ? Protocol.Udp : Protocol.Tcp,
                        int.Parse(arg("NewInternalPort")), int.Parse(arg("NewExternalPort")), arg("NewPortMappingDescription")));
                }
            });
        }

        public override Task CreatePortMapAsync(Mapping mapping)
        {
            return Task.Run(() => Soap("AddPortMapping", "NewRemoteHost", "", "NewExternalPort", mapping.PublicPort,
                "NewProtocol", ProtocolName(mapping), "NewInternalPort", mapping.PrivatePort,
                "NewInternalClient", localAddress, "NewEnabled", 1,
                "NewPortMappingDescription", mapping.Description, "NewLeaseDuration", 0));
        }

        public override Task DeletePortMapAsync(Mapping mapping)
        {
            return Task.Run(() => Soap("DeletePortMapping", "NewRemoteHost", "", "NewExternalPort", mapping.PublicPort,
                "NewProtocol", ProtocolName(mapping)));
        }

        static string ProtocolName(Mapping mapping) { return mapping.Protocol == Protocol.Udp ? "UDP" : "TCP"; }

        /// <summary>Calls one action with its arguments given as name, value pairs.</summary>
        XElement Soap(string action, params object[] args)
        {
            var body = new StringBuilder();
            for (int i = 0; i < args.Length; i += 2)
                body.Append("<" + args[i] + ">" + SecurityElement.Escape(args[i + 1].ToString()) + "</" + args[i] + ">");
            string envelope = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
                + "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:" + action + " xmlns:u=\""
                + ServiceType + "\">" + body + "</u:" + action + "></s:Body></s:Envelope>";

            var request = (HttpWebRequest)WebRequest.Create(control);
            request.Proxy = null;
            request.Method = "POST";
            request.ServicePoint.Expect100Continue = false;
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers.Add("SOAPACTION", "\"" + ServiceType + "#" + action + "\"");
            byte[] data = Encoding.UTF8.GetBytes(envelope);
            using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            using (var response = request.GetResponse())
                return XDocument.Load(response.GetResponseStream()).Root;
        }

        public override string ToString() { return "UPnP gateway at " + control; }
    }
}
