// Plain stand-in for the Android framework's views and widgets, with only what the app calls.
// Each view keeps its state so that the host's part can show it.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum WindowFeatures { NoTitle = 1 }

    public class View : Java.Lang.Object
    {
        public int Id { get; internal set; }
        public string IdName { get; internal set; }
        public bool Enabled { get; set; } = true;
        /// <summary>The background colour as #RRGGBB, or as colors.xml gives it.</summary>
        public string Background { get; private set; }

        public void SetBackgroundColor(Color color) { Background = color.ToString(); }

        /// <summary>
        /// Only colour resources are read here; Android also takes drawables.
        /// </summary>
        public void SetBackgroundResource(int resid) { Background = Host.ColorValue(resid); }

        public override string ToString()
        {
            return IdName + " (" + GetType().Name + ")" + (Enabled ? "" : " disabled") + (Background == null ? "" : " colour " + Background);
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int r, g, b;

        public Color(int r, int g, int b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b); }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public string Text { get; set; }

        public override string ToString() { return base.ToString() + " \"" + Text + "\""; }
    }

    public class EditText : TextView { }

    public class Button : TextView
    {
        public event EventHandler Click;

        public virtual void PerformClick()
        {
            // A disabled button or checkbox does nothing here; Android's PerformClick runs the
            // listener whatever the enabled state.
            if (Enabled && Click != null) Click(this, EventArgs.Empty);
        }
    }

    public class CheckBox : Button
    {
        public bool Checked { get; set; }

        public override void PerformClick()
        {
            if (Enabled) Checked = !Checked;
            base.PerformClick();
        }

        public override string ToString() { return base.ToString() + (Checked ? " checked" : " unchecked"); }
    }

    public class ProgressBar : View
    {
        public int Max { get; set; }
        public int Progress { get; set; }

        public override string ToString() { return base.ToString() + " " + Progress + "/" + Max; }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text) { this.text = text; }

        /// <summary>The text of the last toast shown, for the host's part.</summary>
        public static string LastShown { get; private set; }

        public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast(text); }

        public void Show()
        {
            LastShown = text;
            Console.WriteLine("toast: " + text);
        }
    }

    public class RemoteViews : Java.Lang.Object
    {
        /// <summary>The views of the layout, for the host's part.</summary>
        public readonly List<View> Views;

        public RemoteViews(string packageName, int layoutId) { Views = Host.Inflate(layoutId); }

        public void SetTextViewText(int viewId, string text) { Views.OfType<TextView>().First(v => v.Id == viewId).Text = text; }

        /// <summary>
        /// indeterminate is ignored, unlike Android.
        /// </summary>
        public void SetProgressBar(int viewId, int max, int progress, bool indeterminate)
        {
            ProgressBar bar = Views.OfType<ProgressBar>().First(v => v.Id == viewId);
            bar.Max = max;
            bar.Progress = progress;
        }
    }
}
