using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Hardware.Usb;

using System.Net.Sockets;


using Android.Content.PM;

using BrabeZa;

namespace DorveLix
{
    /// <summary>
    /// Declaring the USB-attached filter with device_filter metadata lets the system launch this
    /// activity when a matching dongle is plugged in.
    /// </summary>
    [Activity(Label = "SeldaRel z-Max", MainLauncher = true, ScreenOrientation=ScreenOrientation.Portrait)]
    [IntentFilter(new[] { UsbManager.ActionUsbDeviceAttached })]
    [IntentFilter(new[] { "android.hardware.usb.action.USB_DEVICE_DETACHED" })]
    [MetaData(UsbManager.ActionUsbDeviceAttached, Resource = "@xml/device_filter")]
    [MetaData("android.hardware.usb.action.USB_DEVICE_DETACHED", Resource = "@xml/device_filter")]

    public class MainActivity : Activity
    {
        private String state = "";

        BrabeZaConnection brabeZaConnection;
        public IBinder binder;
        public bool isBound = false;

        BrabeZa myService;
        Intent brabeZaIntent;

        private static MainActivity Instance;

        

        protected override void OnCreate(Bundle bundle)
        {
            // The static instance lets connectCallback, which has no activity reference, show a
            // toast.
            Instance = this;

            // Initialize stuff

            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.NoTitle);

            // If the service is already running, the activity reopens the view for the active mode
            // with its controls in the connected state.
            if (IsServiceRunning(this, typeof(BrabeZa)))
            {
                if (Globals.isListenerMode)
                {
                    SetRNCView(true);
                }
                else SetMNCView(true);
            }
            else SetMainView();
        }

        void SetMainView()
        {
            SetContentView(Resource.Layout.layout1);

            TextView versiontext = FindViewById<TextView>(Resource.Id.versionText);

            Button RNCButton = FindViewById<Button>(Resource.Id.RNCbutton);
            Button MNCButton = FindViewById<Button>(Resource.Id.MNCbutton);
            versiontext.Text = HDServer.GetVersion();

            // Removed first, so returning to the main view does not attach the handler twice;
            // OnDestroy removes it for good.
            HDServer.PortTestResult -= HDServer_PortTestResult;
            HDServer.PortTestResult += HDServer_PortTestResult;

            MNCButton.Click += (a,b) =>
            {
                SetMNCView(false);
            };

            RNCButton.Click += (a, b) =>
            {
                SetRNCView(false);
            };
        }

        protected override void OnDestroy()
        {
            HDServer.PortTestResult -= HDServer_PortTestResult;
            base.OnDestroy();
        }

        private void HDServer_PortTestResult(int port,bool result)
        {
            // Port result views must be named "port" plus the number, for example port8080. A port
            // without such a view gives id 0 and a null view.
            int resID = Resources.GetIdentifier("port" + port,"id",PackageName);
            TextView portView = FindViewById<TextView>(resID);
            Color portColor = new Color(255, 0, 0);
            if (result)
            {
                portColor = new Color(0, 255, 0);
            }
            // Results may arrive off the UI thread, so the colour change is posted to it.
            RunOnUiThread(() => portView.SetBackgroundColor(portColor));
        }

        private void RNCView_UpdateButtons(bool isConnected)
        {

            EditText port = FindViewById<EditText>(Resource.Id.port);
            CheckBox checkBoxNat = FindViewById<CheckBox>(Resource.Id.checkBoxNat);

            Button ConnectButton = FindViewById<Button>(Resource.Id.StartButton);
            Button DisconnectButton = FindViewById<Button>(Resource.Id.StopButton);
            Button TestPortsButton = FindViewById<Button>(Resource.Id.TestPortsButton);

            SetButtonEnabled(ConnectButton, !isConnected);
            SetButtonEnabled(DisconnectButton, isConnected);
            // Ports can be tested only while connected, when the listener is running.
            SetButtonEnabled(TestPortsButton, isConnected);
            port.Enabled = !isConnected;
            checkBoxNat.Enabled = !isConnected;

        }

        // Each call inflates a fresh layout, so the click handlers are bound to the new views
        // only.
        private void SetRNCView(bool isConnected)
        {
            SetContentView(Resource.Layout.ReceiveNetworkCall);
         
            EditText ip_l    = FindViewById<EditText>(Resource.Id.localIP);
            EditText ip_g = FindViewById<EditText>(Resource.Id.globalIP);
            EditText port = FindViewById<EditText>(Resource.Id.port);

            CheckBox checkBoxNat = FindViewById<CheckBox>(Resource.Id.checkBoxNat);

            Button ConnectButton = FindViewById<Button>(Resource.Id.StartButton);
            Button DisconnectButton = FindViewById<Button>(Resource.Id.StopButton);

            Button TestPortsButton = FindViewById<Button>(Resource.Id.TestPortsButton);

            RNCView_UpdateButtons(isConnected);

            checkBoxNat.Checked = Globals.checkBoxNat;

            // Connect Button
            ConnectButton.Click += (a, b) =>
            {
                Globals.checkBoxNat = checkBoxNat.Checked;
                brabeZaIntent = new Intent("com.SeldaRel.BrabeZa");

                String args = "-p=" + port.Text;

                if (checkBoxNat.Checked)
                {
                    // This list must stay the same as the one in TestPortsButton and as the port
                    // view ids.
                    args = args + " -u=80,8080,443,22,21,25";
                }

                brabeZaIntent.PutExtra("args", args);

                StartService(brabeZaIntent); 
                RNCView_UpdateButtons(true);
                Globals.isListenerMode = true;

                // The port is saved only on connect, so an edit that was never used is not
                // restored.
                Globals.ReceiveNetworkCall_Port = port.Text;

            };

            // Disconnect Button
            DisconnectButton.Click += (a, b) =>
            {
                brabeZaIntent = new Intent("com.SeldaRel.BrabeZa");
                // The intent is implicit, which matches the service's intent filter.
                StopService(brabeZaIntent);
                RNCView_UpdateButtons(false);
            };

            TestPortsButton.Click += (a, b) => 
            {
                HDServer.Listener_TestPorts(new int[] {80,8080,443,22,21,25});
            };

            // and all dem texts

            ip_l.Text = HDServer.GetLocalIPAddress();
            ip_g.Text = HDServer.GetGlobalIPAddress();

            port.Text = Globals.ReceiveNetworkCall_Port;


            state = "ReceiveNetworkCall";
        }


        void MNCView_UpdateButtons(bool isConnected)
        {


            Button connectButton = FindViewById<Button>(Resource.Id.ConnectButton);
            Button disconnectButton = FindViewById<Button>(Resource.Id.DisconnectButton);

            EditText ipText = FindViewById<EditText>(Resource.Id.ip);
            EditText portText = FindViewById<EditText>(Resource.Id.port);

            ipText.Enabled = !isConnected;
            portText.Enabled = !isConnected;

            SetButtonEnabled(connectButton, !isConnected);
            SetButtonEnabled(disconnectButton, isConnected);
        }

        private void SetMNCView(bool isConnected)
        {
           
            
            SetContentView(Resource.Layout.MakeNetworkCall);

            state = "MakeNetworkCall";
            
            Button connectButton = FindViewById<Button>(Resource.Id.ConnectButton);
            Button disconnectButton = FindViewById<Button>(Resource.Id.DisconnectButton);

            EditText ipText = FindViewById<EditText>(Resource.Id.ip);
            EditText portText = FindViewById<EditText>(Resource.Id.port);

            MNCView_UpdateButtons (isConnected);


            connectButton.Click += (a, b) =>
            {

                brabeZaIntent = new Intent("com.SeldaRel.BrabeZa");

                // Produces "-o=host:port", which OnStartCommand splits on ':'. An IPv6 literal
                // would split wrongly.
                String args = "-o=" + ipText.Text + ":" + portText.Text;

                brabeZaIntent.PutExtra("args", args);

                StartService(brabeZaIntent); 
                MNCView_UpdateButtons(true);

                Globals.isListenerMode = false;

                Globals.MakeNetworkCall_IP = ipText.Text;
                Globals.MakeNetworkCall_Port = portText.Text;

            };

            disconnectButton.Click += (a, b) =>
            {
                brabeZaIntent = new Intent("com.SeldaRel.BrabeZa");
                StopService(brabeZaIntent);
                MNCView_UpdateButtons(false);
            };

            ipText.Text = Globals.MakeNetworkCall_IP;
            portText.Text = Globals.MakeNetworkCall_Port;

        }

        void SetButtonEnabled(Button b, bool e)
        {
            b.Enabled = e;
            if (e)
            {
                b.SetBackgroundResource(Resource.Color.myBlue);
            }
            else
            {
                b.SetBackgroundColor(new Color(200, 200, 200));
            }

        }

        /* Services stuff, to determine if it is running or not. */
        public bool IsServiceRunning(Context context, Type serviceClass)
        {
            ActivityManager manager = (ActivityManager)context.GetSystemService(Context.ActivityService);

            // Matching is by process name and class name suffix, so a service in another process
            // of the app is not found.
            foreach (var service in manager.GetRunningServices(int.MaxValue))
            {
                if (service.Process == context.PackageName && service.Service.ClassName.EndsWith(serviceClass.Name))
                {
                    return true;
                }
            }
            return false;
        }


        public override void OnBackPressed()
        {
            // While the service runs, Back leaves the activity instead of returning to the mode
            // chooser, so the mode cannot be switched while connected.
            if (!IsServiceRunning(this, typeof(BrabeZa)))
            {
                if (state != "")
                {
                    SetMainView();
                    state = "";
                }
                else
                {
                    base.OnBackPressed();
                }
            }
            else
            {
                base.OnBackPressed();
            }
        }

        public static void connectCallback(IAsyncResult asyncConnect)
        {
            Socket socket = (Socket)asyncConnect.AsyncState;

            try
            {
                socket.EndConnect(asyncConnect);

            }
            catch (SocketException)
            {
                // A failed connect is reported as a server that has not been started. The send is
                // then skipped because the socket is not connected.
                Instance.RunOnUiThread(() => Toast.MakeText(Instance, "Please start server first.", ToastLength.Short).Show());
           
            }

            if (!socket.Connected)
                return;
            byte[] data = System.Text.Encoding.ASCII.GetBytes("UPNP\r\n");
            socket.Send(data);
        }
    }
}
