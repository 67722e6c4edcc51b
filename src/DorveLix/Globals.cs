using Android.Hardware.Usb;

using System.Threading;

using BrabeZa;


namespace DorveLix
{
    /// <summary>
    /// Process-wide state shared by the service, the receiver and the activity. It survives when
    /// the activity is recreated, but not when the process dies.
    /// </summary>
    public class Globals
    {
        // usb thing
        public static UsbManager usbManager;

        // HID Link stuff
        public static USBHIDLink usbHidLink = null;

        // HDServer
        public static HDServer server = null;

        // Timer...
        public static System.Threading.Timer timer = null;

        public static TimerCallback timerDelegate;
        public static TimerExampleState timerState;

        public static UsbReceiver usbReceiver = null;


        /// <summary>
        /// Lets a recreated activity reopen the listener view or the outgoing view that matches the
        /// running service.
        /// </summary>
        public static bool isListenerMode = false;

        public static bool checkBoxNat = false;

        /// <summary>
        /// These values prefill the connect form and are overwritten with the user's last input on
        /// each connect.
        /// </summary>
        public static string MakeNetworkCall_IP   = "127.0.0.1";
        public static string MakeNetworkCall_Port = "8000";

        public static string ReceiveNetworkCall_Port = "8000";

    }

    public class TimerExampleState
    {
        public int counter;
        public System.Threading.Timer tmr;
    }

}
