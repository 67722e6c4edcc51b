// Plain stand-in for the Android framework's Android.App namespace, with only what the app calls.
// It is not Android: Host below plays the phone's system and its user for the host's part
// (stubs/Phone) and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { Name = name; }
        public string Name { get; private set; }
        public string Resource { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        internal List<View> views = new List<View>();

        public Resources Resources { get; } = new Resources();

        internal void Create() { OnCreate(null); }

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        /// <summary>
        /// Always true and callable at any time here; Android returns whether the feature is
        /// supported and throws once content is set.
        /// </summary>
        public bool RequestWindowFeature(WindowFeatures featureId) { return true; }

        public void SetContentView(int layoutResID) { views = Host.Inflate(layoutResID); }

        public T FindViewById<T>(int id) where T : View
        {
            return views.OfType<T>().FirstOrDefault(v => v.Id == id);
        }

        /// <summary>
        /// Runs the action at once on the calling thread under the host's lock; Android posts it to
        /// the UI thread when called from another thread.
        /// </summary>
        public void RunOnUiThread(Action action) { lock (Host.UiLock) action(); }

        protected virtual void OnDestroy() { }

        public virtual void OnBackPressed() { Finish(); }

        public void Finish()
        {
            // OnDestroy runs at once inside Finish; Android calls it later, after OnPause and
            // OnStop.
            Host.activities.Remove(this);
            OnDestroy();
        }
    }

    public enum StartCommandResult { Sticky = 1, NotSticky = 2 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : Context
    {
        internal bool inCall, stopPending;

        public virtual void OnCreate() { }

        public virtual void OnStart(Intent intent, int startId) { }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            OnStart(intent, startId);
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy() { }

        public void StartForeground(int id, Notification notification) { Host.Notifications.Notify(id, notification); }

        public void StopForeground(bool removeNotification)
        {
            // Clears every notification; Android removes only the service's foreground one.
            if (removeNotification) Host.Notifications.CancelAll();
        }

        /// <summary>Inside a lifecycle call the service is destroyed once that call returns.</summary>
        public void StopSelf()
        {
            if (inCall) stopPending = true;
            else Host.Destroy(this);
        }
    }

    public class ActivityManager : Java.Lang.Object
    {
        public class RunningServiceInfo
        {
            public string Process;
            public ComponentName Service;
        }

        public IList<RunningServiceInfo> GetRunningServices(int maxNum)
        {
            return Host.services.Keys.Take(maxNum).Select(t => new RunningServiceInfo
            {
                Process = Host.PackageName,
                Service = new ComponentName(Host.PackageName, t.FullName)
            }).ToList();
        }
    }

    [Flags]
    public enum NotificationFlags { NoClear = 32 }

    [Flags]
    public enum NotificationDefaults { Lights = 4 }

    public class Notification : Java.Lang.Object
    {
        public int Icon;
        public string TickerText;
        public RemoteViews ContentView;
        public PendingIntent ContentIntent;
        public NotificationFlags Flags;
        public NotificationDefaults Defaults;

        public Notification() { }

        public Notification(int icon, string tickerText, long when)
        {
            Icon = icon;
            TickerText = tickerText;
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();

            public Builder(Context context) { }

            public Builder SetSmallIcon(int icon) { n.Icon = icon; return this; }
            public Builder SetAutoCancel(bool autoCancel) { return this; }
            /// <summary>
            /// Sets NoClear even for false; Android sets the ongoing-event flag, and only for true.
            /// </summary>
            public Builder SetOngoing(bool ongoing) { n.Flags |= NotificationFlags.NoClear; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetContent(RemoteViews views) { n.ContentView = views; return this; }
            public Builder SetTicker(string tickerText) { n.TickerText = tickerText; return this; }
            public Notification Build() { return (Notification)n.MemberwiseClone(); }
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<int, Notification> shown = new Dictionary<int, Notification>();

        public void Notify(int id, Notification notification) { lock (shown) shown[id] = notification; }

        public void Cancel(int id) { lock (shown) shown.Remove(id); }

        public void CancelAll() { lock (shown) shown.Clear(); }

        /// <summary>The notifications on show, for the host's part.</summary>
        public List<Notification> Shown { get { lock (shown) return shown.Values.ToList(); } }
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 134217728 }

    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent { get; private set; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // requestCode and flags are ignored and every call gives a new object; Android reuses
            // a matching one, and UpdateCurrent replaces its extras.
            return new PendingIntent { Intent = intent };
        }
    }

    /// <summary>
    /// The phone's side of the stand-in: it launches the app's activities, runs its services,
    /// delivers broadcasts and inflates layouts, and it acts as the user (tap, type, back, show).
    /// </summary>
    public static class Host
    {
        internal static readonly object UiLock = new object();
        internal static readonly List<Activity> activities = new List<Activity>();
        internal static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        internal static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();
        internal static readonly Android.Hardware.Usb.UsbManager usbManager = new Android.Hardware.Usb.UsbManager();
        public static readonly NotificationManager Notifications = new NotificationManager();
        static int startId;

        public static Assembly App { get; private set; }
        public static string PackageName { get; private set; }

        /// <summary>The folder that holds the app's AndroidManifest.xml and Resources/.</summary>
        static string AppFolder { get { return Path.GetDirectoryName(new Uri(App.CodeBase).LocalPath); } }

        public static Activity Current { get { return activities.LastOrDefault(); } }

        /// <summary>The launcher icon: a new instance of the app's MainLauncher activity.</summary>
        public static Activity Launch(Assembly app)
        {
            App = app;
            PackageName = XDocument.Load(Path.Combine(AppFolder, "AndroidManifest.xml")).Root.Attribute("package").Value;
            Type type = app.GetTypes().First(t => t.GetCustomAttributes<ActivityAttribute>().Any(a => a.MainLauncher));
            var activity = (Activity)Activator.CreateInstance(type);
            activities.Add(activity);
            lock (UiLock) activity.Create();
            return activity;
        }

        public static void Back() { lock (UiLock) Current.OnBackPressed(); }

        public static View View(string id) { return Current.views.FirstOrDefault(v => v.IdName == id); }

        public static void Tap(string id) { lock (UiLock) ((Button)View(id)).PerformClick(); }

        public static void Type(string id, string text) { lock (UiLock) ((TextView)View(id)).Text = text; }

        /// <summary>The screen's views, the notification and the running services, as text.</summary>
        public static string Show()
        {
            var s = new StringBuilder();
            s.AppendLine("screen: " + (Current == null ? "(none)" : Current.GetType().Name));
            if (Current != null)
                foreach (View v in Current.views) s.AppendLine("  " + v);
            foreach (Notification n in Notifications.Shown)
            {
                s.AppendLine("notification: icon " + NameOf("drawable", n.Icon));
                foreach (View v in n.ContentView.Views) s.AppendLine("  " + v);
            }
            s.AppendLine("services: " + string.Join(", ", services.Keys.Select(t => t.Name)));
            return s.ToString();
        }

        /// <summary>Delivers to the app's [BroadcastReceiver] types and to registered receivers.</summary>
        public static void Broadcast(Intent intent)
        {
            foreach (Type t in App.GetTypes().Where(t => t.GetCustomAttributes<BroadcastReceiverAttribute>().Any()
                && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action))))
                ((BroadcastReceiver)Activator.CreateInstance(t)).OnReceive(Application.Context, intent);
            foreach (var r in receivers.Where(r => r.Value.Action == intent.Action).ToList())
                r.Key.OnReceive(Application.Context, intent);
        }

        static Type ServiceType(Intent intent)
        {
            return intent.Component ?? App.GetTypes().FirstOrDefault(t => typeof(Service).IsAssignableFrom(t)
                && t.GetCustomAttributes<ServiceAttribute>().Any()
                && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
        }

        /// <summary>
        /// Runs OnCreate and OnStartCommand before returning; Android's StartService returns first
        /// and runs them later on the main thread.
        /// </summary>
        internal static ComponentName StartService(Intent intent)
        {
            Type t = ServiceType(intent);
            if (t == null) return null;
            Service s;
            if (!services.TryGetValue(t, out s))
            {
                s = (Service)Activator.CreateInstance(t);
                services[t] = s;
                s.OnCreate();
            }
            s.inCall = true;
            try { s.OnStartCommand(intent, 0, ++startId); }
            finally { s.inCall = false; }
            if (s.stopPending) Destroy(s);
            return new ComponentName(PackageName, t.FullName);
        }

        internal static bool StopService(Intent intent)
        {
            Type t = ServiceType(intent);
            Service s;
            if (t == null || !services.TryGetValue(t, out s)) return false;
            Destroy(s);
            return true;
        }

        internal static void Destroy(Service s)
        {
            s.stopPending = false;
            if (services.Remove(s.GetType())) s.OnDestroy();
        }

        /// <summary>Stops every running service and closes every activity.</summary>
        public static void Reset()
        {
            foreach (Service s in services.Values.ToList()) Destroy(s);
            foreach (Activity a in activities.ToList()) a.Finish();
            receivers.Clear();
            Notifications.CancelAll();
        }

        internal static object SystemService(string name)
        {
            switch (name)
            {
                case Context.ActivityService: return new ActivityManager();
                case Context.NotificationService: return Notifications;
                case Context.UsbService: return usbManager;
                default: return null;
            }
        }

        static Type ResourceKind(string kind)
        {
            Type resource = App.GetTypes().First(t => t.Name == "Resource" && !t.IsNested);
            return resource.GetNestedType(char.ToUpperInvariant(kind[0]) + kind.Substring(1));
        }

        /// <summary>The id that the app's generated Resource class gives a name, or 0.</summary>
        public static int IdOf(string kind, string name)
        {
            FieldInfo f = ResourceKind(kind).GetField(name);
            return f == null ? 0 : (int)f.GetValue(null);
        }

        public static string NameOf(string kind, int id)
        {
            return ResourceKind(kind).GetFields().Where(f => (int)f.GetValue(null) == id).Select(f => f.Name).FirstOrDefault();
        }

        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        /// <summary>One view for each element of the layout file that has a view type here.</summary>
        internal static List<View> Inflate(int layoutId)
        {
            string file = Path.Combine(AppFolder, "Resources", "layout", NameOf("layout", layoutId) + ".axml");
            var views = new List<View>();
            foreach (XElement e in XDocument.Load(file).Descendants())
            {
                Type t = typeof(View).Assembly.GetType("Android.Widget." + e.Name.LocalName);
                if (t == null) continue;
                var v = (View)Activator.CreateInstance(t);
                v.IdName = ((string)e.Attribute(android + "id") ?? "").Replace("@+id/", "");
                v.Id = IdOf("id", v.IdName);
                var text = v as TextView;
                if (text != null) text.Text = (string)e.Attribute(android + "text") ?? "";
                views.Add(v);
            }
            return views;
        }

        /// <summary>A colour resource's value from Resources/values/colors.xml.</summary>
        internal static string ColorValue(int id)
        {
            string name = NameOf("color", id);
            return XDocument.Load(Path.Combine(AppFolder, "Resources", "values", "colors.xml")).Descendants("color")
                .Where(c => (string)c.Attribute("name") == name).Select(c => c.Value).FirstOrDefault();
        }
    }
}
