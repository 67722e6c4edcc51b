using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Hardware.Usb;

using BrabeZa;


namespace DorveLix
{
    /// <summary>
    /// Not exported, so only this app can start it, through the "com.SeldaRel.BrabeZa" action
    /// that MainActivity uses.
    /// </summary>
    [Service(Exported = false)]
    [IntentFilter(new String[] { "com.SeldaRel.BrabeZa" })]
    public class BrabeZa : Service
    {
        static int NOTIF_ID = 1234;
        // These are static, so they outlive any single service instance. usb_attached stays at its
        // last value after OnDestroy.
        static bool isStarted = false;
        static bool usb_attached = false;

        /* Declare in the class declarations. */
        private Android.App.Notification.Builder mBuilder;
        private Android.App.NotificationManager mNotificationManager;
        private Android.Widget.RemoteViews mRemoteViews;
        private Android.App.Notification mNotification;

        public String LastEvent = "";

        BrabeZaBinder binder;

        public override Android.OS.IBinder OnBind(Intent intent)
        {
            binder = new BrabeZaBinder(this);
            return binder;
        }

        String getStatusString()
        {
            // A pending event is shown exactly once and then cleared, so the next refresh falls
            // back to the USB state or the sample rate.
            if (LastEvent != "")
            {
                String res = LastEvent;
                LastEvent = "";
                return res;
            }
            else if (!usb_attached) { return "Please connect dongle."; }
            else
            {
                // At 256 samples per second the dongle is at full rate. For example, "240/256 SPS
                // (rec: 3)" means 16 samples are missing each second.
                return "" + Globals.server.fps + "/256 SPS (rec: " + Globals.server.fps_eeg_reconstructed + ")";
            }
        }


        /* Update the notification */
        void updateNotification()
        {
            // The views are created only in setUpNotification, so updates that arrive before the
            // first setup are dropped.
            if (mRemoteViews == null) { return; }
            var ver = Android.OS.Build.VERSION.SdkInt;

            mRemoteViews.SetTextViewText(Resource.Id.notificationText1, getStatusString());
            // The bar maximum of 256 matches the full sample rate, so the bar fills completely
            // only at full rate.
            mRemoteViews.SetProgressBar(Resource.Id.progressBar1, 256, Globals.server.fps, false);

            // Before Honeycomb the notification is built without a Builder, so the stored
            // Notification object is re-sent instead.
            if (ver < Android.OS.BuildVersionCodes.Honeycomb)
            { mNotificationManager.Notify(NOTIF_ID, mNotification); }
            else if (ver >= Android.OS.BuildVersionCodes.Honeycomb)
            { mNotificationManager.Notify(NOTIF_ID, mBuilder.Build()); }
           
        }


        public void newDevicePermission(int vid, int pid)
        {
            LastEvent = "Got permission";
            // Once permission is granted, the link is retried. InitUSBHardware does nothing if the
            // device is already ready.
            InitUSBHardware();
        }

        public void usbDetached()
        {
            // The link is marked detached before the broadcast, so clients receive the new dongle
            // state.
            Globals.usbHidLink.AssertDetached();
            Globals.server.BroadcastDongleState();
            LastEvent = "DETACHED";
            usb_attached = false;
        }

        public void usbAttached()
        {
            LastEvent = "ATTACHED";
            usb_attached = true;
            // The hardware is initialised before the broadcast, so the state that is sent reflects
            // an open link when one could be opened.
            InitUSBHardware();
            Globals.server.BroadcastDongleState();
        }

        // Builds the whole notification again on each call, choosing an icon from the current
        // sample rate. It returns null only if neither version branch applies.
        Notification setUpNotification()
        {
            /* Set up the Notification. */
            mNotificationManager = (Android.App.NotificationManager)GetSystemService("notification");
            Intent i = new Intent(this, typeof(MainActivity));
            // SingleTop together with ClearTop brings the existing MainActivity forward instead of
            // stacking a new one.
            i.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
            PendingIntent notificationIntent = PendingIntent.GetActivity(this, 0, i, Android.App.PendingIntentFlags.UpdateCurrent);

            mRemoteViews = new RemoteViews(Android.App.Application.Context.PackageName, Resource.Layout.custom_notification);

            /* Build the Notification */
            mRemoteViews.SetTextViewText(Resource.Id.notificationText1, getStatusString());
            mRemoteViews.SetProgressBar(Resource.Id.progressBar1, 256, Globals.server.fps, false);

            mBuilder = new Android.App.Notification.Builder(this);

            var ver = Android.OS.Build.VERSION.SdkInt;

            String ticker = "BrabeZa started.";

            // Find the right picture.
            
            int icon = Resource.Drawable.appi;
            // The thresholds go from highest to lowest, so the first match wins. For example, 245
            // SPS gives sig4 and 1 SPS gives sig0. A negative fps keeps the app icon.
            if (Globals.server.fps > 250)
            {
                icon = Resource.Drawable.sig5;
            }
            else if (Globals.server.fps > 240)
            {
                icon = Resource.Drawable.sig4;
            }
            else if (Globals.server.fps > 230)
            {
                icon = Resource.Drawable.sig3;
            }
            else if (Globals.server.fps > 220)
            {
                icon = Resource.Drawable.sig2;
            }
            else if (Globals.server.fps > 210)
            {
                icon = Resource.Drawable.sig1;
            }
            else if (Globals.server.fps > 0)
            {
                icon = Resource.Drawable.sig0;
            }
            else if (Globals.server.fps == 0)
            {
                icon = Resource.Drawable.sig_absent;
            }


            if (ver < Android.OS.BuildVersionCodes.Honeycomb)
            {
                mNotification = new Android.App.Notification(icon, ticker, 123L);
                mNotification.ContentView = mRemoteViews;
                mNotification.ContentIntent = notificationIntent;
                // NoClear keeps the user from swiping away the notification of a running service.
                mNotification.Flags |= NotificationFlags.NoClear;
                mNotification.Defaults |= NotificationDefaults.Lights;
                return mNotification;
            }
            else if (ver >= Android.OS.BuildVersionCodes.Honeycomb)
            {
                mBuilder.SetSmallIcon(icon).
                SetAutoCancel(false).SetOngoing(true).
                SetContentIntent(notificationIntent).
                SetContent(mRemoteViews).
                SetTicker(ticker);
                return mBuilder.Build();
            }
            return null;

        }

        public override void OnDestroy()
        {
            // Event handlers are removed before Globals.server is set to null, so no late callback
            // can run against a server that has been cleared. A start refused for its port set up
            // no notification and no server.
            if (mNotificationManager != null) { mNotificationManager.CancelAll(); }
            if (Globals.server != null) { Globals.server.FPSReport -= server_FPSReport; }
            Globals.usbHidLink.usbHandler -= usbHidLink_usbHandler;
            Globals.usbHidLink.AssertDetached();
            if (Globals.server != null) { Globals.server.StopServer(); }

            this.UnregisterReceiver(Globals.usbReceiver);
            // The manifest's receiver, which the system creates anew for each broadcast, must not
            // reach this stopped service either.
            UsbReceiver.theservice = null;
            StopForeground(true);
            // Setting this to null is what lets the next OnStartCommand rebuild the receiver, the
            // link and the server from scratch.
            Globals.server = null;
            base.OnDestroy();
        }

        public override void OnStart(Intent intent, int startId)
        {
            base.OnStart(intent, startId);
        }

        public void InitUSBHardware()
        {
            // The RF setup and the asynchronous read start only on the transition to ready, so
            // repeated calls cannot start a second read.
            if (!Globals.usbHidLink.deviceReady())
            {
                if (Globals.usbHidLink.connectIfPresent())
                    if (Globals.usbHidLink.deviceReady())
                    {
                        Globals.usbHidLink.InitRF();
                        Globals.usbHidLink.BeginAsyncRead();
                        usb_attached = true;
                    }
            }
            
        }

        public override void OnCreate()
        {
        }

        public void OpenUPnP(int p1,int p2)
        {
            
        }

        private void usbHidLink_usbHandler(int eventcode, object data)
        {
            // EVENT_DEBUG carries a status string for the notification.
            if (eventcode == USBHIDLink.EVENT_DEBUG)
            {
                LastEvent = (String)data;
                updateNotification();
            }
            else if (eventcode == USBHIDLink.EVENT_ANDROIDPERMISSION)
            {
                LastEvent = "Dongle permissions acquired";
                if (Globals.usbHidLink.deviceReady())
                {
                    Globals.usbHidLink.InitRF();
                    Globals.usbHidLink.BeginAsyncRead();
                    usb_attached = true;
                }
            }
        }

        /* Start of the service (when it is already created). */
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {

            // A null intent means the system restarted the service without arguments, so only the
            // stale notification is removed.
            if (intent == null)
            {
                mNotificationManager.Cancel(NOTIF_ID);
            }
            else
            {
                // The setup runs only once per server lifetime. Later start commands just retry
                // the USB hardware.
                if (Globals.server == null)
                {
                    Globals.usbReceiver = new UsbReceiver(this);

                    RegisterReceiver(Globals.usbReceiver, new IntentFilter("android.hardware.usb.action.USB_ACCESSORY_ATTACHED"));

                    Globals.usbManager = (Android.Hardware.Usb.UsbManager)GetSystemService(Context.UsbService);

                    // The vendor and product ids are given as hex strings.
                    Globals.usbHidLink = new USBHIDLink("04b4", "1207", this, Globals.usbManager);
                    InitUSBHardware();

                    int TCPport = 8000;
                    int minimumPort = 1024;

                    // The arguments come as space-separated key=value tokens. A missing "args"
                    // extra would throw here.
                    String[] args = intent.GetStringExtra("args").Split(' ');

                    foreach (var a in args)
                    {
                        var p = a.Split('=');
                        if (p.Length == 2)
                        {
                            var param = p[0];
                            var val = p[1];

                            if (param == "-p")
                            {
                                // A non-numeric value gives 0. An out-of-range port stops the
                                // service before any server is set up.
                                Int32.TryParse(val, out TCPport);

                                if ((TCPport > 65535) || (TCPport < minimumPort))
                                {
                                    StopSelf();
                                    return StartCommandResult.NotSticky;
                                }

                            }

                        }
                    }


                    // The server must exist before the second pass, because "-u" and "-o" both act
                    // on the listening port or the server.
                    Globals.server = new HDServer(Globals.usbHidLink, TCPport);

                    Globals.server.StartServer();


                    foreach (var a in args)
                    {
                        var p = a.Split('=');
                        if (p.Length == 2)
                        {
                            var param = p[0];
                            var val = p[1];
                            if (param == "-u")
                            {
                                var tports = val.Split(',');
                                HDServer.OpenUPnP(TCPport, tports);
                            }

                            if (param == "-o")
                            {
                                // "-o" expects host:port. A missing or non-numeric port fails the
                                // dial like a refused one.
                                var outparam = val.Split(':');
                                bool res;
                                try
                                {
                                    int port = Int32.Parse(outparam[1]);
                                    res = Globals.server.AddOutboundSocket(outparam[0], port, false);
                                }
                                catch (Exception)
                                {
                                    res = false;
                                }
                                // If the outbound connection fails, the service stops itself,
                                // because it has nowhere to send data.
                                if (!res)
                                {
                                    StopSelf();
                                }
                            }
                        }
                    }


                    // The handlers are attached only after all sockets are set up, so FPS reports
                    // drive the notification from then on.
                    Globals.server.FPSReport += server_FPSReport;
                    Globals.usbHidLink.usbHandler += usbHidLink_usbHandler;

                    Notification n = setUpNotification();
                    if (n != null)
                    {
                        StartForeground(NOTIF_ID, n);
                    }

                }
                else
                {
                    InitUSBHardware();
                }
            }

            // NotSticky: the service is not recreated after being killed, because its arguments
            // would be lost.
            return StartCommandResult.NotSticky;
        }

        void server_FPSReport(int fps, int fps_eeg_reconstructed, int fps_eeg_interpolated)
        {
            // Each FPS report retries the USB setup while permission is not yet granted, which
            // acts as a periodic poll.
            if (Globals.usbHidLink.android_usb_permission != 1)
            {
                InitUSBHardware();
            }

            Notification n = setUpNotification();
            mNotificationManager.Notify(NOTIF_ID, n);

        }

        public void timer_Tick(Object state)
        {
        }


    }
}
