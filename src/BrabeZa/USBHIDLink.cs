/*
 * Talks to one USB device, found by vendor and product ID, by sending fixed-size command reports
 * and receiving data reports on a background thread. The constructor starts that thread at once,
 * and it sleeps until BeginAsyncRead, called by InitRF, sets asyncEventsEnabled. From then on it
 * reads the read endpoint repeatedly and hands each report to GetInputReportData, which raises
 * usbHandler or keeps the latest sync report. connectIfPresent must succeed first, because it sets
 * the static connection and the endpoints that the command methods and the reader use. Each
 * command fills a reportSize-byte array with 0xFF, puts an opcode in byte 0 and its arguments
 * after it, and returns true only if the 50 ms bulk write moves some bytes.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Hardware.Usb;

namespace BrabeZa
{
    public class USBHIDLink
    {
        /// <summary>
        /// Event codes passed as the first argument to the handlers; within this class only
        /// EVENT_DEBUG, EVENT_ANDROIDPERMISSION and the async-packet code are raised.
        /// </summary>
        public const int EVENT_GENERIC_PLUG = 257;
        public const int EVENT_GENERIC_UNPLUG = 258;
        public const int EVENT_GENERIC_USBDATA_ASYNCPACKETRECEIVED = 259;

        public const int EVENT_DEBUG = 546;
        public const int EVENT_ANDROIDPERMISSION = 819;


        /// <summary>
        /// Opcodes written to byte 0 of a command report.
        /// </summary>
        const byte LP_CMD_REG_RD = 1;
        const byte LP_CMD_REG_WR = 2;
        const byte LP_CMD_SET_CH = 3;
        const byte LP_CMD_GETDATA = 5;

        /// <summary>
        /// Static, so it is shared by every instance and by the reader thread; connectIfPresent
        /// closes it and replaces it.
        /// </summary>
        public static UsbDeviceConnection conn = null;

        public delegate void USBGenericAsyncReadDelegate(IAsyncResult ar);

        /// <summary>
        /// Values of byte 0 of an incoming report that GetInputReportData acts on; reports with any
        /// other value are ignored.
        /// </summary>
        public const byte USB_SYNC = 0;

        public const byte USB_ASYNCPACKETRECEIVED = 1;

        private long lastUSBRequestTime = 0;


        UsbEndpoint readEndPoint;
        UsbEndpoint writeEndPoint;


        const byte LP_CMD_SENDPACKET = 57;

        const byte LP_CMD_CARRIERWAVE_AMP = 64;
        const byte LP_CMD_CARRIERWAVE_NOAMP = 65;
        const byte LP_CMD_SEND_LIVE = 66;
        const byte LP_CMD_SET_DELAY = 67;
        const byte LP_CMD_BOOTLOADER = 68;
        const byte LP_CMD_AMPLIFIED_ACK_ON = 69;
        const byte LP_CMD_AMPLIFIED_ACK_OFF = 70;
        const byte LP_CMD_SEND_LIVE_CANCEL = 71;





        /// <summary>
        /// Size of every report in both directions. An incoming report is one type byte followed by
        /// 40 payload bytes.
        /// </summary>
        public byte reportSize = 41;
        /// <summary>
        /// Last channel sent to the device, after clamping; SkipNextChannel steps on from this
        /// value.
        /// </summary>
        public byte channel;


        public delegate void USBEventDelegate(int eventcode, object data);

        /// <summary>
        /// Raised from connectIfPresent on the caller's thread and from GetInputReportData on the
        /// reader thread, so handlers can run off the Android UI thread.
        /// </summary>
        public event USBEventDelegate usbHandler;

        public Context context;

        /// <summary>
        /// Polled by the reader loop. While it is false the loop sleeps 500 ms per pass, and
        /// GetInputReportData drops any report.
        /// </summary>
        public bool asyncEventsEnabled = false;

        /// <summary>
        /// AttachedState is set when a matching device with permission is found; AttachedButBroken
        /// is set when that device could not be opened or claimed. deviceReady and report dispatch
        /// need the first true and the second false.
        /// </summary>
        public bool AttachedState = false;
        public bool AttachedButBroken = false;

        protected Java.Nio.ByteBuffer readDataByteBuffer;

        private int iVid, iPid;

        static UsbManager usbManager;
        static UsbDevice device;

        /// <summary>
        /// vid and pid are hexadecimal strings, so "1A2B" gives 6699; text that is not hex makes
        /// Convert.ToInt32 throw. The manager goes into a static field, so the newest instance's
        /// manager is used by all instances.
        /// </summary>
        public USBHIDLink(string vid, string pid, Context context, UsbManager usbm)
        {
            usbManager = usbm;
            this.context = context;

            reportSize = 41;

            iVid = Convert.ToInt32(vid, 16);
            iPid = Convert.ToInt32(pid, 16);

            readDataByteBuffer = Java.Nio.ByteBuffer.Allocate(reportSize);
            readDataByteBuffer.Order(Java.Nio.ByteOrder.LittleEndian);

            // The thread delegate and the thread are static, so each new instance starts another
            // reader thread and these fields then point at the newest one.
            myThreadDelegate = new
                System.Threading.ThreadStart(AsyncRequestWait);

            StartAsyncWaitThread();

        }

        public static string ACTION_USB_PERMISSION = "com.android.example.USB_PERMISSION";
        public event USBGenericEventDelegate usbGenericHandler;
        public delegate void USBGenericEventDelegate(int eventcode, object data);

        public static string ACTION_USB_STATE = "android.hardware.usb.action.USB_STATE";
        public const int FLAG_RECEIVER_REPLACE_PENDING = 536870912;


        static System.Threading.ThreadStart myThreadDelegate;

        static System.Threading.Thread myThread;


        public void StartAsyncWaitThread()
        {


            myThread = new
                System.Threading.Thread(myThreadDelegate);

            myThread.Priority = System.Threading.ThreadPriority.Highest;
            myThread.Start();
        }

        public bool deviceReady()
        {
            return (AttachedState && !AttachedButBroken);
        }

        /// <summary>
        /// Set to -1 when the matched device lacks permission and to 1 when it has it; stays 0
        /// until a matching device is seen.
        /// </summary>
        public int android_usb_permission = 0;

        //Finds if the device is attached, and if so, opens the read and write endpoints.
        public bool connectIfPresent()
        {

            if (usbHandler != null)
            {
                usbHandler(EVENT_DEBUG, "Finding device");
            }

            // The first device with matching IDs is used, and the method returns on it whether or
            // not setup works.
            foreach (var dev in usbManager.DeviceList)
            {
                UsbDevice d = dev.Value;

                if (d.VendorId == iVid && d.ProductId == iPid)
                {
                    if (usbHandler != null)
                    {
                        usbHandler(EVENT_DEBUG, "Device found");
                    }

                    device = d;



                    // No permission request is made here; the method only records the state and
                    // returns false.
                    if (usbManager.HasPermission(device) == false)
                    {


                        if (usbHandler != null)
                        {
                            usbHandler(EVENT_DEBUG, "No permission");
                        }


                        AttachedState = false;
                        android_usb_permission = -1;
                        return false;

                    }
                    else
                    {
                        if (usbHandler != null)
                        {
                            usbHandler(EVENT_ANDROIDPERMISSION, null);
                        }

                        android_usb_permission = 1;
                    }

                    AttachedState = true;

                    //Set up read and write pipes
                    UsbInterface intf = device.GetInterface(0);
                    // Assumes interface 0 has endpoint 0 for reading and endpoint 1 for writing;
                    // the endpoint count is not checked.
                    readEndPoint = intf.GetEndpoint(0);

                    writeEndPoint = intf.GetEndpoint(1);

                    // A connection from an earlier call is closed before the device is opened again.
                    if (conn != null) { conn.Close(); }
                    conn = usbManager.OpenDevice(device);

                    // Passing true forces any kernel driver off the interface before claiming it. A
                    // device that could not be opened counts as broken.
                    if (conn != null && conn.ClaimInterface(intf, true))
                    {
                        AttachedButBroken = false;
                    }
                    else
                    {
                        AttachedButBroken = true;
                    }

                    // Returns true even when the device is broken, so callers should check
                    // deviceReady rather than this result.
                    return true;
                }
            }

            return false;
        }

        public bool SetAckAmplification(bool b)
        {
            // Unused argument bytes therefore go out as 0xFF rather than 0.
            byte[] outputReport = new byte[reportSize];
            for (uint u = 0; u < reportSize; u++)
            {
                outputReport[u] = 0xFF;//clear the output buffer
            }

            if (b == true)
            {
                outputReport[0] = LP_CMD_AMPLIFIED_ACK_ON;
            }
            else
            {
                outputReport[0] = LP_CMD_AMPLIFIED_ACK_OFF;
            }
            // A write that moves no bytes or fails returns false. If conn is still null, this call
            // throws.
            return conn.BulkTransfer(writeEndPoint, outputReport, outputReport.Length, 50) > 0;
        }

        public bool RF8935RegWrite(byte addr, UInt16 val)
        {
            byte[] outputReport = new byte[reportSize];
            for (uint u = 0; u < reportSize; u++)
            {
                outputReport[u] = 0xFF;//clear the output buffer
            }

            outputReport[0] = LP_CMD_REG_WR;
            outputReport[1] = addr;
            // The register value is sent high byte first: 6176 (0x1820) goes out as 0x18, 0x20.
            outputReport[2] = (byte)(val >> 8);
            outputReport[3] = (byte)(val & 0x00ff);

            return conn.BulkTransfer(writeEndPoint, outputReport, outputReport.Length, 50) > 0;
        }

        public bool SendPacket(byte id, byte len, byte[] inbuf)
        {
            byte[] outputReport = new byte[reportSize];
            for (uint u = 0; u < reportSize; u++)
            {
                outputReport[u] = 0xFF;//clear the output buffer
            }

            outputReport[0] = LP_CMD_SENDPACKET;
            outputReport[1] = id;
            outputReport[2] = len;
            // The payload starts at byte 3, so len can be at most 38 for a 41-byte report; a
            // larger len, or an inbuf shorter than len, throws.
            for (int i = 0; i < len; i++)
            {
                outputReport[3 + i] = inbuf[i];
            }
            return conn.BulkTransfer(writeEndPoint, outputReport, outputReport.Length, 50) > 0;
        }

        public bool LiveMode_SendPacket(byte id, byte len, byte[] inbuf)
        {
            byte[] outputReport = new byte[reportSize];
            for (uint u = 0; u < reportSize; u++)
            {
                outputReport[u] = 0xFF;//clear the output buffer
            }

            outputReport[0] = LP_CMD_SEND_LIVE;
            outputReport[1] = id;
            outputReport[2] = len;
            // Same layout as SendPacket, with a different opcode.
            for (int i = 0; i < len; i++)
            {
                outputReport[3 + i] = inbuf[i];
            }
            return conn.BulkTransfer(writeEndPoint, outputReport, outputReport.Length, 50) > 0;
        }


        public bool Cancel_LiveMode_SendPacket()
        {
            byte[] outputReport = new byte[reportSize];
            for (uint u = 0; u < reportSize; u++)
            {
                outputReport[u] = 0xFF;//clear the output buffer
            }

            outputReport[0] = LP_CMD_SEND_LIVE_CANCEL;
            return conn.BulkTransfer(writeEndPoint, outputReport, outputReport.Length, 50) > 0;
        }



        public bool RF8935SetChannel(byte val)
        {
            // Channels run from 0 to 78, and higher values are clamped, so 100 becomes 78.
            if (val > 78)
            {
                val = 78;
            }

            byte[] outputReport = new byte[reportSize];
            for (uint u = 0; u < reportSize; u++)
            {
                outputReport[u] = 0xFF;//clear the output buffer
            }

            outputReport[0] = LP_CMD_SET_CH;
            outputReport[1] = val;
            // Stored before the write, so it changes even if the transfer fails.
            channel = val;

            return conn.BulkTransfer(writeEndPoint, outputReport, outputReport.Length, 50) > 0;
        }




        private ushort WordFromBin(string val)
        {
            // Parses a string of 0s and 1s as a 16-bit value, so "1111100000000000" gives 0xF800;
            // more than 16 digits or any other character makes it throw.
            return Convert.ToUInt16(val, 2);
        }


        public bool SendPacket_SetDelay(byte delay1, byte delay2, byte delayafter)
        {
            byte[] outputReport = new byte[reportSize];
            for (uint u = 0; u < reportSize; u++)
            {
                outputReport[u] = 0xFF;//clear the output buffer
            }

            outputReport[0] = LP_CMD_SET_DELAY;
            outputReport[1] = delay1;
            outputReport[2] = delay2;
            outputReport[3] = delayafter;
            return conn.BulkTransfer(writeEndPoint, outputReport, outputReport.Length, 50) > 0;
        }

        public void StopAsyncRead()
        {
            asyncEventsEnabled = false;
        }

        public virtual void BeginAsyncRead()
        {
            asyncEventsEnabled = true;
        }
        public void AssertDetached()
        {
            asyncEventsEnabled = false;
            AttachedState = false;
        }

        public void AsyncRequestWait()
        {

            // After 1000 consecutive failed reads the loop sleeps 500 ms after each further
            // failure; one successful read resets the count.
            int NUM_FAILS_MAX = 1000;
            int failnum = NUM_FAILS_MAX;

            while (true)
            {
                if (asyncEventsEnabled == true)
                {
                    if (conn == null)
                    {
                        continue;
                    }

                    if (conn == null)
                    {
                        return;
                    }


                    try
                    {


                        // Reads one report with a 50 ms timeout. Any result above -1, including 0
                        // bytes, counts as success and the buffer is passed on.
                        byte[] readData = new byte[reportSize];

                        //Blocking
                        if (conn.BulkTransfer(readEndPoint, readData, reportSize, 50) > -1)
                        {
                            GetInputReportData(readData);
                            failnum = NUM_FAILS_MAX;
                        }
                        else
                        {
                            if (failnum > 0)
                            {
                                failnum--;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(500);
                            }
                        }
                    }
                    catch (NullReferenceException)
                    {
                        // Any of these exceptions ends the loop and so the thread. Within this
                        // class only the constructor calls StartAsyncWaitThread, so reading stops
                        // until it is called again.
                        break;
                    }
                    catch (Java.Lang.Exception)
                    {
                        break;
                    }
                    catch (ArgumentException)
                    {
                        break;
                    }




                }
                else
                {
                    System.Threading.Thread.Sleep(500);
                }


            }

        }

        byte[] syncData = null;

        /// <summary>
        /// Runs on the reader thread. A report is dropped unless reading is enabled, the read
        /// endpoint is set and the device is attached and not broken.
        /// </summary>
        protected void GetInputReportData(byte[] readData)
        {
            if (asyncEventsEnabled == false)
            {
                return;
            }

            if (readEndPoint == null)
            {
                return;
            }

            if (AttachedState == true && AttachedButBroken == false)
            {

                byte packettype = readData[0];

            switch (packettype)
            {
                case USB_ASYNCPACKETRECEIVED:

                    // The payload is bytes 1..40 of the report, copied to indexes 0..39; the 41st
                    // byte stays 0.
                    byte[] actualPacket = new byte[reportSize];

                    try
                    {
                        Buffer.BlockCopy(readData, 1, actualPacket, 0, reportSize - 1);
                    }
                    catch (ArgumentException)
                    {

                    }

                    TimedAsyncObject timedo = new TimedAsyncObject();

                    // Bytes 33..40 form a 64-bit big-endian counter with byte 40 lowest, so byte
                    // 39 = 1 and byte 40 = 2 give 258. Byte 31, stored as rssi, is payload index
                    // 30.
                    timedo.hardwareTime =
                    readData[40] +
                    ((ulong)readData[39]) * 256
                    + ((ulong)readData[38]) * 256 * 256
                    + ((ulong)readData[37]) * 256 * 256 * 256
                    + ((ulong)readData[36]) * 256 * 256 * 256 * 256
                    + ((ulong)readData[35]) * 256 * 256 * 256 * 256 * 256
                    + ((ulong)readData[34]) * 256 * 256 * 256 * 256 * 256 * 256
                    + ((ulong)readData[33]) * 256 * 256 * 256 * 256 * 256 * 256 * 256
                        ;

                    timedo.readData = actualPacket;
                    timedo.rssi = readData[31];

                    if (usbHandler != null)
                    {
                        usbHandler(EVENT_GENERIC_USBDATA_ASYNCPACKETRECEIVED, timedo);
                    }
                    break;

                case USB_SYNC:


                    byte[] syncPacket = new byte[reportSize];
                    try
                    {
                        Buffer.BlockCopy(readData, 1, syncPacket, 0, reportSize - 1);
                    }
                    catch (ArgumentException)
                    {

                    }

                    // Only the latest sync report is kept; each new one replaces the previous.
                    syncData = syncPacket;
                    break;


                default:
                    break;

            }

            }

        }



        public void SkipNextChannel()
        {
            // Wraps past the top channel: 78 becomes 79, and 79 % 79 gives 0.
            byte chan = channel;
            chan++;
            chan %= 79;
            RF8935SetChannel(chan);
        }

        public void InitRF()
        {
            // Fixed at 1, so the first branch of each test below is taken.
            int BLE_OR_SUTHER = 1;//  0 Sutherland. 1 - BLE


            // Runs in this order: channel 0, register 9, then reading is enabled, then the
            // remaining register writes, the delay command and acknowledgement amplification. The
            // results of these writes are not checked.
            RF8935SetChannel(0);


            //RF85 access PLL calibration
            RF8935RegWrite(0x09, 6176);

            BeginAsyncRead();

            //Set RF DR to 250kbps, outp pwr -20dBm, enable ack TX pwr -20dBm 1111100000000000
            if (BLE_OR_SUTHER == 1)
                RF8935RegWrite(0x29, WordFromBin("1111100000000000"));
            else
                RF8935RegWrite(0x29, WordFromBin("1111000000000000"));


            RF8935RegWrite(0x28, WordFromBin("10000001000111"));

            RF8935RegWrite(0x20, 0x1000);// Reg 32 PREG_RSSI_H min_cd time (default 0x8800)

            if (BLE_OR_SUTHER == 1)
            {
                byte delayafter = 11;
                SendPacket_SetDelay(0x01, 0x00, delayafter);
            }

            SetAckAmplification(true);
        }

        public bool SendCarrierWave(byte len, byte[] inbuf, bool amplify)
        {
            byte[] outputReport = new byte[reportSize];
            for (uint u = 0; u < reportSize; u++)
            {
                outputReport[u] = 0xFF;//clear the output buffer
            }

            if (amplify)
            {
                outputReport[0] = LP_CMD_CARRIERWAVE_AMP;
            }
            else
            {
                outputReport[0] = LP_CMD_CARRIERWAVE_NOAMP;
            }

            outputReport[1] = len;

            // The payload starts at byte 2 here, so len can be at most 39.
            for (int i = 0; i < len; i++)
            {
                outputReport[2 + i] = inbuf[i];
            }
            return conn.BulkTransfer(writeEndPoint, outputReport, outputReport.Length, 50) > 0;
        }

        internal long getLastUSBRequestTime()
        {
            return lastUSBRequestTime;
        }
    }
}
