using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace DorveLix
{
    /// <summary>
    /// Hands bound clients a direct reference to the in-process service.
    /// </summary>
    public class BrabeZaBinder : Binder
    {
        BrabeZa service;

        public BrabeZaBinder(BrabeZa service)
        {
            this.service = service;
        }

        public BrabeZa GetBrabeZa()
        {
            return service;
        }
    }

    class BrabeZaConnection : Java.Lang.Object, IServiceConnection
    {
        MainActivity activity;

        public BrabeZaConnection(MainActivity activity)
        {
            this.activity = activity;
        }

        /// <summary>
        /// The cast succeeds only for an in-process binder. Any other binder leaves the activity
        /// unbound.
        /// </summary>
        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            BrabeZaBinder serviceBinder = service as BrabeZaBinder;
            if (serviceBinder != null)
            {
                activity.binder = serviceBinder;
                activity.isBound = true;
            }
        }

        /// <summary>
        /// The binder reference is kept when the service disconnects, so isBound is the only
        /// trustworthy flag.
        /// </summary>
        public void OnServiceDisconnected(ComponentName name)
        {
            activity.isBound = false;
        }
    }
}
