// Stand-in for the phone that runs the app: it starts the app's launcher activity, then reads one
// command a line from its input and acts as the user would (see README).
using System;
using System.Linq;
using Android.App;
using Android.Hardware.Usb;

static class Phone
{
    static void Main()
    {
        Host.Launch(typeof(DorveLix.MainActivity).Assembly);
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3);
            try { Run(words); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        Host.Reset();
        // The app's USB read thread never ends, so the phone ends the process.
        Environment.Exit(0);
    }

    static void Run(string[] words)
    {
        string arg = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "tap": Host.Tap(arg); break;
            case "type": Host.Type(arg, words.Length > 2 ? words[2] : ""); break;
            case "back": Host.Back(); break;
            case "show": Console.Write(Host.Show()); break;
            case "launch": Host.Launch(typeof(DorveLix.MainActivity).Assembly); break;
            case "usb":
                if (arg == "attach") Dongle.Attach(true);
                else if (arg == "attach-denied") Dongle.Attach(false);
                else if (arg == "grant") Dongle.Grant(DorveLix.UsbReceiver.ACTION_USB_PERMISSION);
                else if (arg == "detach") Dongle.Detach();
                else Dongle.Send(Report(string.Join("", words.Skip(1))));
                break;
            case "": break;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
    }

    /// <summary>One 41-byte report from hex digits, with or without '-' between bytes; zero-padded.</summary>
    static byte[] Report(string hex)
    {
        hex = hex.Replace("-", "").Replace(" ", "");
        var report = new byte[41];
        for (int i = 0; i < hex.Length / 2 && i < report.Length; i++)
            report[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
        return report;
    }
}
