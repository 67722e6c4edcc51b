using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Hardware.Usb;

using BrabeZa;



namespace DorveLix
{
    [BroadcastReceiver(Enabled=true)]
    [IntentFilter(new[] { "com.android.example.USB_PERMISSION" })]
    [IntentFilter(new[] { "android.hardware.usb.action.USB_DEVICE_DETACHED" })]
    [IntentFilter(new[] { "android.hardware.usb.action.USB_DEVICE_ATTACHED" })]
    public class UsbReceiver : BroadcastReceiver
    {
        public static String ACTION_USB_PERMISSION = "com.android.example.USB_PERMISSION";

        // This is static, because the system creates its own instance through the parameterless
        // constructor. That instance reaches the service only through this field.
        internal static BrabeZa theservice = null;
        public UsbReceiver(BrabeZa service)
            : base()
        {
            theservice = service;

        }

        public UsbReceiver() : base()
        {

        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent == null) { return; }
            if (intent.Action == null) { return; }

            String action = intent.Action;

            // Only granted permissions are forwarded. A denial is ignored silently.
            if (action == ACTION_USB_PERMISSION && intent.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false))
            {
                var device = (UsbDevice)intent.GetParcelableExtra(UsbManager.ExtraDevice);
                    if ((device != null) && (theservice != null))
                    {
                        theservice.newDevicePermission(device.VendorId, device.ProductId);
                    }
            }
            if (action == "android.hardware.usb.action.USB_DEVICE_DETACHED")
            {
                if (theservice != null)
                {
                    theservice.usbDetached();
                }
            }

            if (action == "android.hardware.usb.action.USB_DEVICE_ATTACHED")
            {
                if (theservice != null)
                {
                    theservice.usbAttached();
                }
            }

        }


    }
}
