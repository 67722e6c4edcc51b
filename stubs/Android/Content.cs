// Plain stand-in for the Android framework's Android.Content namespaces, with only what the app calls.
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string NotificationService = "notification";
        public const string UsbService = "usb";

        public string PackageName { get { return Host.PackageName; } }

        public object GetSystemService(string name) { return Host.SystemService(name); }

        public ComponentName StartService(Intent service) { return Host.StartService(service); }

        public bool StopService(Intent service) { return Host.StopService(service); }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Host.receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            // A receiver that was never registered is ignored here; Android throws
            // IllegalArgumentException.
            Host.receivers.RemoveAll(r => r.Key == receiver);
        }
    }

    [Flags]
    public enum ActivityFlags { ClearTop = 67108864, SingleTop = 536870912 }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(string action) { Action = action; }

        public Intent(Context packageContext, Type type) { Component = type; }

        public string Action { get; set; }

        internal Type Component { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

        public Intent PutExtra(string name, object value) { extras[name] = value; return this; }

        public string GetStringExtra(string name) { return GetParcelableExtra(name) as string; }

        public bool GetBooleanExtra(string name, bool defaultValue)
        {
            object v = GetParcelableExtra(name);
            return v is bool ? (bool)v : defaultValue;
        }

        public object GetParcelableExtra(string name)
        {
            object v;
            return extras.TryGetValue(name, out v) ? v : null;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Action = action; }

        internal string Action { get; private set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; private set; }
        public string ClassName { get; private set; }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Portrait = 1 }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        /// <summary>
        /// defPackage is ignored; ids come only from this app's Resource class.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage) { return Host.IdOf(defType, name); }
    }
}
