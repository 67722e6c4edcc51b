// Plain stand-in for the Android framework's USB host API, with only what the app calls, and for
// the dongle itself (device 04b4:1207), which the host's part plugs in and feeds.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;

namespace Android.Hardware.Usb
{
    public class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";
        public const string ExtraPermissionGranted = "permission";

        public IDictionary<string, UsbDevice> DeviceList
        {
            get
            {
                var list = new Dictionary<string, UsbDevice>();
                if (Dongle.Plugged) list["/dev/bus/usb/001/002"] = Dongle.Device;
                return list;
            }
        }

        public bool HasPermission(UsbDevice device) { return Dongle.Permission; }

        public UsbDeviceConnection OpenDevice(UsbDevice device) { return new UsbDeviceConnection(); }
    }

    public class UsbDevice : Java.Lang.Object
    {
        public int VendorId { get { return 0x04b4; } }
        public int ProductId { get { return 0x1207; } }

        public UsbInterface GetInterface(int index) { return new UsbInterface(); }
    }

    public class UsbInterface : Java.Lang.Object
    {
        /// <summary>Endpoint 0 reads from the dongle, endpoint 1 writes to it.</summary>
        public UsbEndpoint GetEndpoint(int index) { return new UsbEndpoint(index == 0); }
    }

    public class UsbEndpoint : Java.Lang.Object
    {
        internal readonly bool IsIn;

        internal UsbEndpoint(bool isIn) { IsIn = isIn; }
    }

    public class UsbDeviceConnection : Java.Lang.Object
    {
        bool closed;

        public bool ClaimInterface(UsbInterface intf, bool force) { return Dongle.Plugged; }

        /// <summary>A closed connection transfers nothing.</summary>
        public void Close() { closed = true; }

        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout)
        {
            if (closed) return -1;
            return endpoint.IsIn ? Dongle.Read(buffer, length, timeout) : Dongle.Write(buffer, length);
        }
    }

    /// <summary>
    /// The dongle: present in DeviceList while plugged in; prints each report the app writes and
    /// hands the app the reports that the host's part sends.
    /// </summary>
    public static class Dongle
    {
        static readonly BlockingCollection<byte[]> reports = new BlockingCollection<byte[]>();
        internal static readonly UsbDevice Device = new UsbDevice();

        public static bool Plugged { get; private set; }
        public static bool Permission { get; private set; }

        /// <summary>Every report the app wrote, in order.</summary>
        public static readonly List<byte[]> Written = new List<byte[]>();

        public static void Attach(bool permission)
        {
            Plugged = true;
            Permission = permission;
            Host.Broadcast(new Intent(UsbManager.ActionUsbDeviceAttached));
        }

        /// <summary>The user grants permission: the system answers the app with this action.</summary>
        public static void Grant(string permissionAction)
        {
            Permission = true;
            Host.Broadcast(new Intent(permissionAction).PutExtra(UsbManager.ExtraDevice, Device)
                .PutExtra(UsbManager.ExtraPermissionGranted, true));
        }

        public static void Detach()
        {
            Unplug();
            Host.Broadcast(new Intent(UsbManager.ActionUsbDeviceDetached));
        }

        /// <summary>Pulls the dongle out without telling anyone, and forgets what it saw.</summary>
        public static void Unplug()
        {
            Plugged = false;
            Permission = false;
            byte[] r;
            while (reports.TryTake(out r)) { }
            lock (Written) Written.Clear();
        }

        public static void Send(byte[] report) { reports.Add(report); }

        internal static int Write(byte[] buffer, int length)
        {
            if (!Plugged) return -1;
            byte[] report = buffer.Take(length).ToArray();
            lock (Written) Written.Add(report);
            Console.WriteLine("dongle got " + BitConverter.ToString(report));
            return length;
        }

        internal static int Read(byte[] buffer, int length, int timeout)
        {
            byte[] report;
            if (!Plugged || !reports.TryTake(out report, timeout)) return -1;
            int n = Math.Min(length, report.Length);
            Array.Copy(report, buffer, n);
            return n;
        }
    }
}
