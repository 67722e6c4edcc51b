/*
 * Runs a TCP server that relays data from a USB radio dongle to connected clients as text lines,
 * and passes client commands back to the dongle. The constructor sets up dongle state, an
 * unstarted TcpListener and three timers through Init. StartServer then starts the accept thread
 * and the purge thread, and StopServer tears both down. Each USB data packet goes through
 * USBEventHandler, which unpacks it, fills gaps left by missed packets and broadcasts the results.
 * Outgoing payloads wait in two retry lists: client commands add to them, dongle acknowledgements
 * remove from them, and ProcessRetriableMessages sends and expires entries.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Timer = System.Timers.Timer;
using System.IO;
using System.IO.Ports;
using System.IO.MemoryMappedFiles;
using System.Text;
using Microsoft.Win32;
using System.Timers;
using SelreRex;
using Open.Nat;

using System.Net.NetworkInformation;

using System.Reflection;


namespace BrabeZa {
	public class HDServer	{
		/// <summary>
		/// Raised once a second by UpdateConsole with the three per-second counters, just before
		/// they are zeroed.
		/// </summary>
		public delegate void HDServerDelegate(int fps, int fps_eeg_reconstructed, int fps_eeg_interpolated);
		public event HDServer.HDServerDelegate FPSReport;

		public delegate void PortTestHandler(int port, bool result);
    /// <summary>
    /// Static, so it reports results from every Listener_TestPorts call, whichever instance made
    /// it.
    /// </summary>
    public static event PortTestHandler PortTestResult;
		/// <summary>
		/// Milliseconds per tick of the dongle's hardware clock; the packet handler multiplies
		/// hardwareTime by this to get the gap since the previous sample.
		/// </summary>
		public const double usb_clock_period_ms = 0.0106666666666667;
		/// <summary>
		/// Running total and count of sample gaps; average_ms is recomputed from them on every data
		/// packet.
		/// </summary>
		private double tot_ms_since_last_sample;
		private int nsamples;
		private double average_ms;

		/// <summary>
		/// Pending outbound payloads. Live ones are retried on each incoming data packet, idle ones
		/// by the 100 ms retry timer; both lists are locked while read or changed.
		/// </summary>
		private List<RetriableMessage> LiveMessages = new List<RetriableMessage>();
		private List<RetriableMessage> IdleMessages = new List<RetriableMessage>();

		/// <summary>
		/// Set while a USB data packet is being handled, so a second packet event waits until the
		/// first finishes.
		/// </summary>
		private bool PROCESSING_PACKET;

		private string previous_buffer_string = "";

		/// <summary>
		/// Counter byte of the last data packet, used to count missed packets; -1 until the first
		/// packet and again after setNewUSBObject.
		/// </summary>
		private int previous_packet_counter = -1;

		byte[] bufold = new byte[64];

		private int port = 8000;
		private TcpListener m_server;
		private bool m_stopServer;
		private bool m_stopPurging;
		private Thread m_serverThread;
		private Thread m_purgingThread;
		/// <summary>
		/// Holds HDSocketListener objects for accepted and dialled-out clients; null before
		/// StartServer, after StopAllSocketListeners, and if Init failed.
		/// </summary>
		private ArrayList m_socketListenersList;

		private long ms_since_last_sample = 0;

		public USBHIDLink usbhidlink;

		/// <summary>
		/// Packet counts for the current second, incremented by the packet handler and zeroed by
		/// Seconds_Timer_Tick.
		/// </summary>
		public int fps;
		public int fps_eeg_reconstructed;
		public int fps_eeg_interpolated;

		private int FHSS_currentchannel = 0;

		public const string base_server_url = "http://eegportal.example/studio/";

		/// <summary>
		/// fhss.enabled is copied from this field's default value of false in the constructor.
		/// </summary>
		private bool FHSS_enabled;

		System.Timers.Timer FHSS_Timer;
		/// <summary>
		/// Static and replaced by every constructor call, so all instances share the most recent
		/// FHSS object.
		/// </summary>
		static SelreRex.FHSS fhss;
		SelreRex.PacketPreprocessor packetPreprocessor;
		SelreRex.PacketUnpacker packetUnpacker;
		NeuroServer ns;
		private System.Timers.Timer Seconds_Timer;
		private System.Timers.Timer MessageRetryTimer;

  	MemoryMappedFile mmf;

		private string memoryMappedFileName = "HDServer";
 
		/// <summary>
		/// Builds a listener on any address at pport, and creates or opens the 10000-byte shared
		/// map that UpdateMemoryMappedFile writes to.
		/// </summary>
		public HDServer(USBHIDLink hl, int pport) {
			usbhidlink = hl;
			port = pport;

			fhss = new SelreRex.FHSS();
			fhss.enabled = FHSS_enabled;

			IPEndPoint ipEnd = new IPEndPoint(IPAddress.Any, port);
			Init(ipEnd);
			mmf = MemoryMappedFile.CreateOrOpen(memoryMappedFileName, 10000, MemoryMappedFileAccess.ReadWrite);
    }

    /// <summary>
    /// Starts one background thread per port. Each thread asks the remote service whether that port
    /// is reachable and raises PortTestResult with the answer.
    /// </summary>
    public static void Listener_TestPorts(int[] listener_ports)
    {
			foreach (int p in listener_ports)
			{
				new Thread(new ThreadStart(() =>
				{
					Thread.CurrentThread.IsBackground = true;
					WebDownload wd = new WebDownload(16000);
        
					try
					{
						string result = wd.DownloadString(base_server_url + "portcheck.php?port=" + p.ToString());
        
						// The reply must split into exactly two space-separated words. A second
						// word of "1" reports true and any other word reports false. Other reply
						// shapes and WebExceptions raise no event at all.
						var parts = result.Split(' ');
						if (parts.Length == 2)
						{
							if (parts[1] == "1")
							{
								if (PortTestResult != null) { PortTestResult.Invoke(p, true); }
							}
							else
							{
								if (PortTestResult != null) { PortTestResult.Invoke(p, false); }
							}
						}
					} catch (WebException)
					{
						
					}
				})).Start();
			}
		}

    /// <summary>
    /// Publishes the port, the authenticated client count and the three per-second counters. It
    /// serializes them with BinaryFormatter and writes the bytes from offset 0 of the shared memory
    /// map, which another process can open by name.
    /// </summary>
    private void UpdateMemoryMappedFile()
		{
			
			
			int nclients = 0;
			if (m_socketListenersList != null) {
				foreach (SelreRex.HDSocketListener hsl in m_socketListenersList) {
					if (hsl.authenticated) {
						nclients++;		
					}
				}
			}
			
			SelreRex.ServerState state = new ServerState();
      state.port = port;
      state.nclients = nclients;
      state.fps = fps;
      state.fps_eeg_reconstructed = fps_eeg_reconstructed;
      state.fps_eeg_interpolated = fps_eeg_interpolated;
      
      System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

	      MemoryStream stream = new MemoryStream ();
	      binaryFormatter.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
	      binaryFormatter.Serialize(stream, state);
	      byte[] totalBytes = stream.ToArray ();
	      using (var mmfStream = mmf.CreateViewStream())
					using (var accessor = mmf.CreateViewAccessor(0, totalBytes.Length))
				{
					accessor.WriteArray(0, totalBytes, 0, totalBytes.Length);
				}
    }
    
    public void debug(string s)
		{
    }

		/// <summary>
		/// Returns the first IPv4 address that DNS gives for this host name, and throws if there is
		/// none.
		/// </summary>
		public static string GetLocalIPAddress()
		{
			var host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (var ip in host.AddressList)
			{
				if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
				{
					return ip.ToString();
				}
			}
			throw new Exception("No network adapters with an IPv4 address in the system!");
		}

		/// <summary>
		/// Asks the remote service for this machine's public address; a WebException yields an
		/// empty string.
		/// </summary>
		public static string GetGlobalIPAddress()
		{
			WebDownload wd = new WebDownload(16000);
			try {
				return wd.DownloadString(base_server_url + "myip.php");
			} catch (WebException) {
				return "";
			}
		}

		/// <summary>
		/// Collects every IPv4 unicast address on interfaces that are up, each followed by a space,
		/// and prints the same list to the console.
		/// </summary>
		public string ListIpAddresses()
    {
			string s = "";
			debug("Listening to IP addresses: ");
     
	    foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
	    {
	        if (netInterface.OperationalStatus == OperationalStatus.Up)
	        {
	            foreach (UnicastIPAddressInformation ip in netInterface.GetIPProperties().UnicastAddresses)
	            {
	                if (ip.Address.AddressFamily == AddressFamily.InterNetwork) {
	                    Console.Write(ip.Address.ToString() + " ");
	                    s += ip.Address.ToString() + " ";
	                }
	            }
	        }
	    }
	    Console.WriteLine();     				
			return s;
		}

		/// <summary>
		/// Disposes the memory map and then stops the server, timers and clients.
		/// </summary>
		~HDServer() {
			
			mmf.Dispose();
			StopServer();
		}

		
		/// <summary>
		/// Swaps in a new dongle link and subscribes to its events. Resetting the packet counter
		/// keeps the first packet from the new device from being compared with the old one's count.
		/// </summary>
		public void setNewUSBObject(USBHIDLink ul) {
				usbhidlink = ul;
				usbhidlink.usbHandler += new USBHIDLink.USBEventDelegate(this.USBEventHandler);		
				previous_packet_counter = -1;
		}

		/// <summary>
		/// Any exception outside the dongle block sets m_server to null, and StartServer then skips
		/// all networking.
		/// </summary>
		private void Init(IPEndPoint ipNport) {
			
		  // reset this class
		  ns = new NeuroServer();
		  
		  packetUnpacker = new SelreRex.PacketUnpacker();
		  packetPreprocessor = new SelreRex.PacketPreprocessor();
			
      try {
				m_server = new TcpListener(ipNport);

				// A dongle that fails here is left to the plug-in events; the timers below still start.
				try {
					usbhidlink.connectIfPresent();
					
					if (usbhidlink.deviceReady()) {
						usbhidlink.InitRF();
					}
				} catch (Exception) {
				}
          
        usbhidlink.usbHandler += new USBHIDLink.USBEventDelegate(this.USBEventHandler);        
		    
        // Stamps the time of the last sample before the FHSS timer first runs.
        fhss.lastsample_datetime = DateTime.Now;
        FHSS_Timer = new System.Timers.Timer(10);  // 10 ms timer
        FHSS_Timer.Enabled = true;
        FHSS_Timer.Elapsed += new ElapsedEventHandler(this.FHSStimer_Tick);
        FHSS_Timer.AutoReset = true;
        FHSS_Timer.Start();
		    
		    Seconds_Timer = new System.Timers.Timer(1000);  // 1 s timer
        Seconds_Timer.Enabled = true;
        Seconds_Timer.Elapsed += new ElapsedEventHandler(this.Seconds_Timer_Tick);
        Seconds_Timer.AutoReset = true;
        Seconds_Timer.Start();
        
        MessageRetryTimer = new System.Timers.Timer( 100);  // 100 ms timer
        MessageRetryTimer.Enabled = true;
        MessageRetryTimer.Elapsed += new ElapsedEventHandler(this.IdleMessageRetryTimer_Tick);
        MessageRetryTimer.AutoReset = true;
        MessageRetryTimer.Start();
        
      }
      catch (Exception) {
        m_server = null;
      }
		}
		
		                          
		/// <summary>
		/// Only the idle list is retried on a timer; the live list is driven by incoming packets
		/// and client commands.
		/// </summary>
		private void IdleMessageRetryTimer_Tick(object sender, ElapsedEventArgs e) {
			ProcessRetriableMessages(IdleMessages, false);
		}
		

		private string GetDongleStatusString() {
			if (usbhidlink.deviceReady()) {
				return "_DONGLE_INSERTED";
			} else {
				return "_DONGLE_REMOVED";
			}
		}
		
    public void BroadcastDongleState()
    {
			BroadcastOutput(GetDongleStatusString());
    }
		
		private void UpdateConsole() {
			if (FPSReport != null) {
        this.FPSReport.Invoke(fps, fps_eeg_reconstructed, fps_eeg_interpolated);
      }		
		}
		
		/// <summary>
		/// Publishes the counters first and then zeroes them, so each report covers roughly one
		/// second of packets.
		/// </summary>
		private void Seconds_Timer_Tick(object sender, EventArgs e) {
			UpdateMemoryMappedFile();
			UpdateConsole();
			fps = 0;
			fps_eeg_reconstructed=0;
			fps_eeg_interpolated=0;
		}
		/// <summary>
		/// Every 10 ms while FHSS is enabled. When Poll returns true, the dongle moves to its next
		/// channel and all clients are sent the new channel line.
		/// </summary>
		private void FHSStimer_Tick(object sender, EventArgs e) {
		  if ( fhss.enabled ) {
		  	if ( fhss.Poll() ) {
					usbhidlink.SkipNextChannel();
					BroadcastChannelNumber();
				}
			}
		}

		/// <summary>
		/// Produces "RFCH &lt;channel&gt; &lt;finding_transmitter&gt;", which is also sent to each
		/// new client.
		/// </summary>
		private string GetDongleChannelNumber() {
			return "RFCH " + usbhidlink.channel.ToString() + " " + fhss.finding_transmitter.ToString();
		}

		private void BroadcastChannelNumber() {
			BroadcastOutput(GetDongleChannelNumber());
		}

		/// <summary>
		/// Handles dongle plug, unplug and data events. The data path is the only branch that uses
		/// PROCESSING_PACKET, but the flag is cleared at the end for every event code.
		/// </summary>
		private void USBEventHandler(int eventcode, object data) {
			if (eventcode == USBHIDLink.EVENT_GENERIC_PLUG) {
				debug("Dongle plugged in");
				try {
					usbhidlink.StopAsyncRead();
				} catch (System.IO.IOException) {
					debug("IOException in StopAsyncRead.");
				}
				// Waits half a second after stopping the previous read, then reports the dongle,
				// reinitialises the radio and restarts asynchronous reads.
				Thread.Sleep(500);
				BroadcastDongleState();

				usbhidlink.InitRF();

				usbhidlink.BeginAsyncRead();

			}

			if (eventcode == USBHIDLink.EVENT_GENERIC_UNPLUG) {
				Console.WriteLine("Dongle removed");
				BroadcastDongleState();
			}

			/////////////////////////////////////

			// DATA RECEIVED BY USB

			///////////////////////////
			
			
			if (eventcode == USBHIDLink.EVENT_GENERIC_USBDATA_ASYNCPACKETRECEIVED) {

				// Spins until the previous packet's handler clears the flag, then claims it.
				do { } while (PROCESSING_PACKET);
				PROCESSING_PACKET=true;
				//--------------------------------
				// READING -- TRANSMITTER SENDS US DATA
				//--------------------------------
				
				TimedAsyncObject received = (TimedAsyncObject)data;
				bool processed = false;

				ulong hwtime = received.hardwareTime;
				byte[] b = received.readData;

				// The first byte is both the packet type and the running counter used for
				// missed-packet counting.
				int pack = b[0];
				
				// SPECIAL PACKET: DEBUG
				if (b[0] == 252) {
					processed = true;
					byte[] chardata = new byte[15];
					Buffer.BlockCopy(b, 1, chardata, 0, 15);
					string s = Encoding.ASCII.GetString(chardata);
					Console.WriteLine("DEBUG: " + s);
					BroadcastOutput("DEBUG: " + s);
				}
				
				// SPECIAL PACKET: IDLEMODE_ACKBYTES
				else if (b[0] == 253) {
					processed = true;
					byte data_len = b[1];
					byte retrypacketid = b[2];
					try {
						byte[] payload = new byte[data_len - 1];

						//                         SRC OFFSET DST OFFSET DATA_LEN
						System.Array.Copy(b, 3, payload, 0, data_len - 1);
						string payload_s = BitConverter.ToString(payload);
						if ( RemoveRetriableMessageById( IdleMessages, retrypacketid) > -1) {
							BroadcastOutput("IDLEMODE_ACKBYTES " + retrypacketid.ToString() + " " + payload_s);
							Console.WriteLine("IDLEMODE_ACKBYTES " + retrypacketid.ToString() + " " + payload_s);
						} else {
							Console.WriteLine("CANT FIND IDLEMODE_ACKBYTES " + retrypacketid.ToString() + " " + payload_s);
						}
					} catch (System.OverflowException) {
						BroadcastOutput("Overflow exception. Bad packet?");
					} catch (System.ArgumentException) {
						BroadcastOutput("Argument exception. Bad packet?");
					}
				}

				// SPECIAL PACKET 
				else if (b[0] > 251) {
					processed = true;
					BroadcastOutput("Strange packet received! " + BitConverter.ToString(b));
				}

				if (!processed) {

					bool is_last = false;

					packetPreprocessor.isPpbufValid();

					// The packet pushed last time, used as the starting point when interpolating
					// across a gap.
					byte[] plast = packetPreprocessor.getLastPacket();
					
					// Maps the first byte into 1..9. For example, a first byte of 12 gives 12 % 9
					// + 1 = 4, which enables the ack check below.
					int realPacketSize = (b[0] % 9) + 1;

					if (realPacketSize >= 1 && realPacketSize <= 9) {
					
						// When bit 0x40 of b[28] is set, the low six bits are reported as a
						// sent-bytes count. For example, 0x45 broadcasts "LIVEMODE_SENTBYTES 5".
						int ackbytes = b[28];
						if (   (ackbytes & 0x40) > 0 ) {
							ackbytes &= 0x3F;  // remove the success flag byte
							BroadcastOutput("LIVEMODE_SENTBYTES " + ackbytes.ToString());
						}
						
						// check for acknack on physical packet
						if (realPacketSize == 4) {
							// The low six bits of b[13] carry the id of an acknowledged live
							// message; zero means no ack.
							byte ackpacket = (byte)(b[13] & 0x3F);
							if (ackpacket > 0) {
								BroadcastOutput("LIVEMODE_ACKBYTES " + ackpacket.ToString());
							
								if ( RemoveRetriableMessageById( LiveMessages, ackpacket) == -1) {
									BroadcastOutput("Strange ACK received! " + BitConverter.ToString(b));
								}
							}
						}
						
						// Runs the live retry pass on every data packet, so live messages only
						// advance while packets arrive.
						ProcessRetriableMessages(LiveMessages, true);
							
						fhss.lastsample_datetime = DateTime.Now;
						
						// Gap since the previous sample. For example, hwtime 1000 gives 1000 ×
						// 0.0106667 ≈ 10.67 ms, plus 0.56, so about 11.23 ms.
						double t = hwtime * HDServer.usb_clock_period_ms;
						t += 0.56;
						this.tot_ms_since_last_sample += t;
						nsamples++;
						this.average_ms = this.tot_ms_since_last_sample / nsamples;
						
						byte[] unpacked = packetUnpacker.UnpackBuffer(b);
	
						int npacketsmissed=0;

						// For short gaps, the missed count comes from the counter difference,
						// which wraps at 252. For example, previous 250 and pack 2 makes previous
						// -2, so 2 - (-2) = 4.
						if (t < 960.0f) {

							if (pack < previous_packet_counter) {
								previous_packet_counter -= 252;
							}
							npacketsmissed = pack - previous_packet_counter;
						} else {
							// For long gaps, the count is estimated at 3 ms per packet. For
							// example, t = 1200 gives 400 packets. is_last is set so that every
							// filler in the loop is interpolated.
							double perpacketestimatedTime = 3.0;
							npacketsmissed = (int)Math.Round(t / perpacketestimatedTime);
							
							
							
							previous_packet_counter = pack - 1;
							if (pack < 0) pack += 252;
							is_last = true;
							Console.WriteLine("LDist: " + npacketsmissed.ToString());
						}
						
						// len ~ 153600
						int maxPacketsMissed = 1600 * 96;
						if (npacketsmissed > maxPacketsMissed) {
							BroadcastOutput("RECEIVER_GONE");
						}
						
						// The loop emits one line per missed packet. Unless is_last is set, the
						// final seven lines are reconstructed and marked 10: six come from
						// fillEEGBuffer with indices 0 to 5 and the last is the received packet
						// itself. Earlier lines are interpolated and marked 11. For example, with
						// 9 missed, x=0 and x=1 are interpolated, x=2 to x=7 use indices 0 to 5,
						// and x=8 is the copy.
						if (npacketsmissed > 1 && npacketsmissed < maxPacketsMissed) {

							
							int cnt = 1;
							for (int x=0;x<npacketsmissed;x++) {
								byte[] postbuffer = new byte[unpacked.Length];
								Array.Copy(unpacked, postbuffer, unpacked.Length);
								
								int[,] eegdata = packetUnpacker.UnpackEEGData(b);
								
								if ( (x == npacketsmissed - 1) && !is_last ) {
									// plot received packet
									postbuffer[0] = 10;
								} else if ( (x == npacketsmissed - 2) && !is_last ) {
									postbuffer = packetPreprocessor.fillEEGBuffer(unpacked, 5, eegdata);
									postbuffer[0] = 10;
								} else if ( (x == npacketsmissed - 3) && !is_last ) {
									postbuffer = packetPreprocessor.fillEEGBuffer(unpacked, 4, eegdata);
									postbuffer[0] = 10;
								} else if ( (x == npacketsmissed - 4) && !is_last ) {
									postbuffer = packetPreprocessor.fillEEGBuffer(unpacked, 3, eegdata);
									postbuffer[0] = 10;
								} else if ( (x == npacketsmissed - 5) && !is_last ) {
									postbuffer = packetPreprocessor.fillEEGBuffer(unpacked, 2, eegdata);
									postbuffer[0] = 10;
								} else if ( (x == npacketsmissed - 6) && !is_last ) {
									postbuffer = packetPreprocessor.fillEEGBuffer(unpacked, 1, eegdata);
									postbuffer[0] = 10;
								} else if ( (x == npacketsmissed - 7) && !is_last ) {
									postbuffer = packetPreprocessor.fillEEGBuffer(unpacked, 0, eegdata);
									postbuffer[0] = 10;
								} else {
									postbuffer = packetPreprocessor.interpolate(plast, unpacked, x, npacketsmissed);
									postbuffer[0] = 11;
	
								}
								if ( postbuffer[0] == 10 ) {
									fps_eeg_reconstructed++;
								}
								if ( postbuffer[0] == 11 ) {
									fps_eeg_interpolated++;
								}
								fps++;
								
								// Each line is "D" plus cnt as two hex digits, a dot, then the
								// dash-separated hex bytes; cnt stays 1 here, so the prefix is
								// D01.
								string strPostbuffer = BitConverter.ToString(postbuffer);
								string packetlengthHex = "D" + cnt.ToString("X2");
								string outputstream = packetlengthHex + "." + strPostbuffer;
								BroadcastOutput(outputstream);
								BroadcastNeuroServerOutput(ns.GetNeuroServerOutput(postbuffer));
							}

						} else {
							// Handles a missed count of 0 or 1 and the other counts outside the
							// loop's range. The packet is stored for later interpolation and sent
							// once, with the missed count as the prefix; for example, 1 gives
							// "D01.".
							fps++;
							packetPreprocessor.pushPacket(unpacked);
							string strPacket = BitConverter.ToString(unpacked);
							string packetlengthHex = "D" + npacketsmissed.ToString("X2");
							string outputstream = packetlengthHex + "." + strPacket;
							
							BroadcastOutput(outputstream);
							BroadcastNeuroServerOutput(ns.GetNeuroServerOutput(unpacked));
						}
						previous_buffer_string = BitConverter.ToString(unpacked);
					
					} else {
						Console.WriteLine("Strange packet type received: " + realPacketSize.ToString());
					}
					
					// Stored after every non-special packet, including ones with an unexpected
					// type.
					previous_packet_counter = pack;
					bufold = b;
				}				
			}

			PROCESSING_PACKET = false;
		}


		/// <summary>
		/// Queues the line for authenticated non-neuroserver clients. If another thread changes the
		/// ArrayList during the loop, the enumerator throws InvalidOperationException and the
		/// remaining clients miss this line.
		/// </summary>
		private void BroadcastOutput(string s) {
			if (m_socketListenersList == null) {
      			return;
			}
			try {
				foreach (SelreRex.HDSocketListener hsl in m_socketListenersList)
				{
					if (hsl.authenticated && !hsl.is_neuroserver)
					{
						hsl.AddToOutBuffer(s);
					}
				}
			} catch (InvalidOperationException)
			{
			}
		}
		/// <summary>
		/// Same as BroadcastOutput, but only for authenticated neuroserver clients.
		/// </summary>
		private void BroadcastNeuroServerOutput(string s) {
			if (m_socketListenersList == null) {
      			return;
			}
			try {
				foreach (SelreRex.HDSocketListener hsl in m_socketListenersList)
				{
					if (hsl.authenticated && hsl.is_neuroserver)
					{
						hsl.AddToOutBuffer(s);
					}
				}
			} catch (InvalidOperationException)
			{
			}
		}
		private static byte[] GetBytes(string str)
		{
		    byte[] bytes = new byte[str.Length * sizeof(char)];
		    System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
		    return bytes;
		}
		/// <summary>
		/// Dials out and waits up to 5 seconds for the connection; if it is not connected by then,
		/// the socket is closed and false is returned. Neuroserver peers are authenticated at once
		/// and get the "eeg" and "setheader" lines. Other peers get the standard greeting but
		/// receive broadcasts only after they send HELLO.
		/// </summary>
		public bool AddOutboundSocket(string ipaddress, int port, bool isneuroserver) {
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			IAsyncResult asyncResult;
			try {
				asyncResult = s.BeginConnect(ipaddress, port, null, null);
				asyncResult.AsyncWaitHandle.WaitOne( 5000, true );
				if (s.Connected) {
					s.EndConnect(asyncResult);
				} else {
					s.Close();
					return false;
				}
			} catch (SocketException) {
				s.Close();
				return false;
			}
			s.NoDelay=true;
			SelreRex.HDSocketListener hdsl = new SelreRex.HDSocketListener(s);
			hdsl.is_neuroserver = isneuroserver;
	
			hdsl.DataReceived += new SelreRex.HDSocketListener.MyEvent(socketListener_DataReceived);
			// Disconnects here trigger an immediate purge instead of waiting for the purge
			// thread's 10-second cycle.
			hdsl.ClientDisconnected += new SelreRex.HDSocketListener.MyEvent(socketListener_ClientDisconnected);
	
			lock (m_socketListenersList) {
				m_socketListenersList.Add(hdsl);
			}
			
			hdsl.StartSocketListener();
			
			if (isneuroserver) {
				hdsl.authenticated=true;
				// neuroserver specific stuff
				hdsl.AddToOutBuffer("eeg");  // start up
				hdsl.AddToOutBuffer("setheader " + ns.GetHeaderString());
			} else {	
				// standard HDP headers
				hdsl.AddToOutBuffer("HELLO");
				hdsl.AddToOutBuffer("HDServer v" + GetVersion());
				hdsl.AddToOutBuffer(GetDongleStatusString());
				hdsl.AddToOutBuffer(GetDongleChannelNumber());
			}			
			return true;
		}

		public static string GetVersion() {
			return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}
		
		private void socketListener_ClientDisconnected(object sender, object data) {
			PurgeNow();
		}

		/// <summary>
		/// Starting the listener throws SocketException if the port is already taken, and false is
		/// returned before the purge thread starts. When m_server is null, only the timers are
		/// re-enabled and true is returned.
		/// </summary>
		public bool StartServer() {
			if(m_server != null) {
				m_socketListenersList = new ArrayList();
				try {
					m_server.Start();
					m_serverThread = new Thread(new ThreadStart(ServerThreadStart));
					m_serverThread.Start();
				} catch (SocketException) {
					debug("Cannot bind port! Is the server already running? Or is another application using this port?");
					return false;
				}
				m_purgingThread = new Thread(new ThreadStart(PurgingThreadStart));
				m_purgingThread.Priority = ThreadPriority.Lowest;
				m_purgingThread.Start();
			}
			
			
			this.Seconds_Timer.Enabled = true;
			this.FHSS_Timer.Enabled = true;
			
			return true;
		}

		/// <summary>
		/// Stopping the TcpListener makes the blocked AcceptSocket throw, which ends the accept
		/// loop. Each thread gets one second to exit before Abort. The listener list is emptied
		/// last.
		/// </summary>
		public void StopServer() {

			this.Seconds_Timer.Enabled = false;
			this.FHSS_Timer.Enabled = false;
			debug(DateTime.Now.ToLongTimeString() + " - StopServer.");
			
			
			 
			 ClearUPnP();
			 
			if(m_server != null) {
				m_stopServer = true;
				m_server.Stop();

				if(m_serverThread != null) {
					m_serverThread.Join(1000); // allow 1 second for the thread to terminate
					if (m_serverThread.IsAlive) {
						m_serverThread.Abort();
					}
				}
				m_serverThread = null;
				
				m_stopPurging = true;
				if(m_purgingThread != null) {
					m_purgingThread.Join(1000);
					if (m_purgingThread.IsAlive) {
						m_purgingThread.Abort();
					}
				}
				m_purgingThread = null;
				m_server = null;
				
				
				
				StopAllSocketListeners();
			}
		}

		private void StopAllSocketListeners() {
			debug(DateTime.Now.ToLongTimeString() + " - StopAllSocketListeners.");
			if (m_socketListenersList == null) {
				
				return;
			}
			foreach(SelreRex.HDSocketListener sl in m_socketListenersList) {
				sl.StopSocketListener();
			}
			m_socketListenersList.Clear();
			m_socketListenersList = null;
		}

		/// <summary>
		/// Accepts clients until stopped. New clients start unauthenticated and get the version,
		/// dongle and channel lines, but broadcasts reach them only after they send HELLO.
		/// </summary>
		private void ServerThreadStart() {
			SelreRex.HDSocketListener hdSocketListener = null;

			while(!m_stopServer) {
				try {
					Socket soc = m_server.AcceptSocket();
					soc.NoDelay=true;
					hdSocketListener = new SelreRex.HDSocketListener(soc);
					hdSocketListener.DataReceived += new SelreRex.HDSocketListener.MyEvent(socketListener_DataReceived);
					debug(DateTime.Now.ToLongTimeString() + " - Client connected.");

					lock(m_socketListenersList) {
						m_socketListenersList.Add(hdSocketListener);
					}
					debug( m_socketListenersList.Count.ToString() + " client(s) now connected.");
					hdSocketListener.StartSocketListener();
	
					// standard HDP headers
					hdSocketListener.AddToOutBuffer("HDServer v" + GetVersion());
			    	hdSocketListener.AddToOutBuffer(GetDongleStatusString());
			    hdSocketListener.AddToOutBuffer(GetDongleChannelNumber());
			    
				} catch(SocketException) {	// soc was closed.
					m_stopServer=true;
				}
			}
			Thread.Sleep(500);
		}
		
		/// <summary>
		/// Queues a payload under an id. The retry count, interval in ms and burst size control how
		/// ProcessRetriableMessages sends it.
		/// </summary>
		public void AddRetriableMessage(List<RetriableMessage> msgs, byte retries,
			byte id, int retry_ms, int burst, byte[] buffer) {
			RetriableMessage r = new RetriableMessage();
			r.retries = retries;
			r.id = id;
			r.retry_ms = retry_ms;

			r.payload = buffer;

			r.burst = burst;

      lock (msgs) msgs.Add(r);
		}
		
		/// <summary>
		/// Scans the whole list and removes only the last entry with a matching id. It returns that
		/// entry's index, or -1 if none matched; the callers use -1 to report unknown acks.
		/// </summary>
		public int RemoveRetriableMessageById(List<RetriableMessage> msgs, byte id) {
			lock (msgs) {
				int deletedAt = -1;
				for (int i=0;i<msgs.Count;i++) {
					if (msgs[i].id == id) {
						deletedAt = i;
					}
				}
				if (deletedAt > -1) {
					msgs.RemoveAt(deletedAt);
					return deletedAt;
				} else {
					return -1;
				}
			}
		}

    /// <summary>
    /// The first pass sends each entry with retries left if it was never sent or retry_ms has
    /// passed since its last send, then decrements retries and stamps the time. An entry at zero
    /// retries is marked -1 once another retry_ms has passed. The second pass walks backwards so
    /// RemoveAt keeps indices valid, removes every -1 entry and broadcasts a NACK line for it. For
    /// example, 3 retries every 100 ms sends three times, then NACKs about 100 ms after the last
    /// send unless an ack removed it first.
    /// </summary>
    public void ProcessRetriableMessages(List<RetriableMessage> msg, bool livemode) {
			// The retry timer and the client and USB threads all run this on the same lists.
			lock (msg) for(int i=0;i<msg.Count;i++) {
				RetriableMessage l = msg[i];

				bool attempt_to_send = false;
				if (l.retries > 0) {
					attempt_to_send = true;
					if ( l.lastsend != null) {
			    		TimeSpan toLastsend = (DateTime.Now - ((DateTime)l.lastsend));

						if (toLastsend.TotalMilliseconds < l.retry_ms) {  // have to wait more
							attempt_to_send = false;
						}
			    	}
		    	} else {
		    		if ( l.lastsend == null || (DateTime.Now.Subtract((DateTime)l.lastsend)).TotalMilliseconds > l.retry_ms ) {
		    			l.retries = -1;  // the (retries[] > 0) check will fail
		    		}
		    	}
				
				if (attempt_to_send) {
					l.retries--;
					l.lastsend = DateTime.Now;
					if (livemode) {
						usbhidlink.LiveMode_SendPacket(l.id, (byte)l.payload.Length, l.payload);
						BroadcastOutput("LIVEMODE_TRYSENDBYTES " + l.id.ToString() + " " + (l.retries).ToString() );
						Console.WriteLine("LIVEMODE_TRYSENDBYTES " + l.id.ToString() + " " + (l.retries).ToString() );
					} else {
						
						BroadcastOutput("IDLEMODE_TRYSENDBYTES " + l.id.ToString() + " " + (l.retries).ToString() );
						Console.WriteLine("IDLEMODE_TRYSENDBYTES " + l.id.ToString() + " " + (l.retries).ToString() );
						
						bool success = false;
						
						// With burst 0 the payload is sent once. Otherwise it is sent burst times,
						// 50 ms apart, and counts as sent only if every send succeeded.
						if (l.burst == 0) {
							success = usbhidlink.SendPacket(l.id, (byte)l.payload.Length, l.payload);
						} else {
							success = true;
							for (int x=0;x < l.burst;x++) {
								// burst is a increasingly risky function... no guarantee that all will be received, because
								// often there is big room for send errors. self-correcting protocol will have so far been 
								// implemented by the hardware
								success = success && usbhidlink.SendPacket(l.id, (byte)l.payload.Length, l.payload);
								System.Threading.Thread.Sleep(50);
							}
						}

						if (success) {
							BroadcastOutput("IDLEMODE_SENTBYTES " + l.id.ToString());
						}
					}
				}
			}

			// remove if we are deperate
			lock (msg) {
				for(int i=msg.Count-1;i>=0;i--) {
		    		RetriableMessage l = msg[i];
		    		if (l.retries == -1) {
						if (livemode) {
							string nackLine = "LIVEMODE_NACKBYTES " + l.id.ToString();
							BroadcastOutput( nackLine );
							Console.WriteLine(nackLine);
						} else {
							string nackLine = "IDLEMODE_NACKBYTES " + l.id.ToString();
							BroadcastOutput( nackLine );
							Console.WriteLine(nackLine);
						}
						msg.RemoveAt(i);
		    		}
				}
			}
    }

		/// <summary>
		/// Reverses BitConverter.ToString output. For example, "0A-FF" becomes {0x0A, 0xFF}; a part
		/// that is not hex makes Convert.ToByte throw.
		/// </summary>
		public static byte[] HexToBytes(string the_string)
        {
        	char delimiter = '-';
			String[] bytesAsStrArr = the_string.Split(delimiter);
			byte[] b = new byte[ bytesAsStrArr.Length ];
			for (int i=0;i<bytesAsStrArr.Length;i++) {
				b[i] = Convert.ToByte(bytesAsStrArr[i] , 16 );
			}
			return b;
        }
        
		/// <summary>
		/// Strips line breaks and splits the text on single spaces. Each command word is checked
		/// independently, and argument parse failures throw out of this handler.
		/// </summary>
		private void socketListener_DataReceived(object sender, object o) {
			string indata = ((string)o);

			string receiveddata = indata.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
			Console.Write("Client says: " + receiveddata + "\r\n");

			char[] delim = { ' ' };
			string[] commands = receiveddata.Split(delim);

			SelreRex.HDSocketListener hsl = (SelreRex.HDSocketListener)sender;

			if (commands[0] == "BYE") {
				hsl.StopSocketListener();
			}

			if (commands[0] == "HELLO") {
				hsl.authenticated = true;

				BroadcastDongleState();
			}

			if (commands[0] == "DIALOUT") {
				string ipaddr = commands[1];
				string porttext = commands[2];
				
				// ensure that it is coming from localhost
				string remoteAddress = hsl.m_clientSocket.RemoteEndPoint.ToString().Split(':')[0];
				string localAddress = hsl.m_clientSocket.LocalEndPoint.ToString().Split(':')[0];
				if ( remoteAddress == localAddress ) {
					if (AddOutboundSocket(ipaddr, int.Parse(porttext), false)) {
						Console.WriteLine("DIALOUT_OK");
					} else {
						Console.WriteLine("DIALOUT_FAIL");
					}
				} else {
					Console.WriteLine("Error, you must be connected locally to dial out.");
				}
			}


			if (commands[0] == "IDLEMODE_SENDBYTES") {
				byte retries = byte.Parse(commands[1]);
				byte packetid = byte.Parse(commands[2]);
				// The interval and burst are parsed as short, which limits them to 32767.
				int interval = short.Parse(commands[3]);
				int burst = short.Parse(commands[4]);
				byte[] payload = HexToBytes(commands[5]);
				
				
				AddRetriableMessage(IdleMessages, retries, packetid, interval, burst, payload);
				
				ProcessRetriableMessages(IdleMessages, false);
			}
			
			if (commands[0] == "IDLEMODE_STOPRETRY") {
				byte packetid = byte.Parse(commands[1]);
				RemoveRetriableMessageById(IdleMessages, packetid);
				ProcessRetriableMessages(IdleMessages, false);
			}
			
			if (commands[0] == "LIVEMODE_SENDBYTES") {
				byte retries = byte.Parse(commands[1]);
				byte packetid = byte.Parse(commands[2]);
				int interval = short.Parse(commands[3]);
				byte[] data = HexToBytes(commands[4]);
				
				AddRetriableMessage(LiveMessages, retries, packetid, interval, 0, data);

				ProcessRetriableMessages(LiveMessages, true);
			}

			if (commands[0] == "LIVEMODE_CANCELSEND") {
				// this is a hardware sendbuf -- device wont take a new message, so cancel it

				lock (LiveMessages) LiveMessages.Clear();
				usbhidlink.Cancel_LiveMode_SendPacket();
			}

			if (commands[0] == "LIVEMODE_STOPRETRY") {
				byte packetid = byte.Parse(commands[1]);

				usbhidlink.Cancel_LiveMode_SendPacket();
				RemoveRetriableMessageById(LiveMessages, packetid);
				ProcessRetriableMessages(LiveMessages, true);
			}
			
			if (commands[0] == "QUERYDONGLE") {
				BroadcastDongleState();
			}
		}

		/// <summary>
		/// Under the list lock, stops and removes every listener marked for deletion; nothing is
		/// done once StopServer has set m_stopPurging.
		/// </summary>
		private void PurgeNow()
      {
            if (!m_stopPurging)
            {
                ArrayList deleteList = new ArrayList();

                lock (m_socketListenersList)
                {
                    foreach (SelreRex.HDSocketListener soc in m_socketListenersList)
                    {
                        if (soc.IsMarkedForDeletion())
                        {
                            deleteList.Add(soc);
                            soc.StopSocketListener();
                        }
                    }

                    // delete all in delete list.
                    for (int i = 0; i < deleteList.Count; i++)
                    {
                        debug(DateTime.Now.ToLongTimeString() + " - Removed client in deleteList.");
                        m_socketListenersList.Remove(deleteList[i]);
                        debug(m_socketListenersList.Count.ToString() + " client(s) now connected.");
                    }
                }
                deleteList = null;
            }
        }

        /// <summary>
        /// Low-priority loop that purges every 10 seconds until StopServer sets m_stopPurging.
        /// </summary>
        private void PurgingThreadStart()
        {
            while (!m_stopPurging)
            {
		    	PurgeNow();
                Thread.Sleep(10000);
            }
        }
        
        
    /// <summary>
    /// Returns at once; discovery, mapping lookup and deletion run as continuations. Discovery is
    /// cancelled after one second. Only mappings whose description contains the tag that OpenUPnP
    /// writes are deleted.
    /// </summary>
    internal static void ClearUPnP()
     {
         
        NatDiscoverer nd = new NatDiscoverer();
        CancellationTokenSource cts = new CancellationTokenSource();
        cts.CancelAfter(1000);
         
    		NatDevice device = null;
        nd.DiscoverDeviceAsync(PortMapper.Upnp, cts)
        	.ContinueWith((discovery) => {
                device = discovery.Result;
                Console.WriteLine(device.ToString());
                return device.GetAllMappingsAsync();
            })
            .ContinueWith((mappings) =>
            {
                foreach (Mapping m in mappings.Result.Result) {
                	
                   	if (m.Description.Contains("HypnoServer")) {
                   		device.DeletePortMapAsync(m);
                   	}
                }
                cts.Cancel();
            });
    }

    /// <summary>
    /// Returns at once; after UPnP discovery, one TCP mapping is requested for each entry in ports,
    /// pairing p with that port under the same description tag that ClearUPnP looks for. A
    /// non-numeric entry makes int.Parse throw inside the continuation.
    /// </summary>
    internal static void OpenUPnP(int p, string[] ports )
     {
         
         NatDiscoverer nd = new NatDiscoverer();
         CancellationTokenSource cts = new CancellationTokenSource();
         cts.CancelAfter(1000);
         
         NatDevice device = null;
         nd.DiscoverDeviceAsync(PortMapper.Upnp, cts)
             .ContinueWith((discovery) => {
                 device = discovery.Result;
                 Console.WriteLine(device.ToString());
                 return device.GetAllMappingsAsync();
             })
             .ContinueWith((mappings) =>
                 {
                     
                     foreach (string sport in ports) {

                     	Mapping m = new Mapping(Protocol.Tcp, p, int.Parse(sport), "HypnoServer");
                    	 device.CreatePortMapAsync(m);
                     }
                     cts.Cancel();
                 });
    }

}    // end HDServer class
}
