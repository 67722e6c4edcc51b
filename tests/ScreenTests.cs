using System;
using System.Reflection;
using Android.App;
using Android.Widget;
using BrabeZa;
using DorveLix;
using Xunit;

public class ScreenTests : AppTest
{
    /// <summary>
    /// Reads the non-public static PortTestResult delegate field by reflection so tests can count
    /// its subscribers. A null field means no subscribers and yields an empty array.
    /// </summary>
    static Delegate[] PortTestHandlers()
    {
        var handlers = (Delegate)typeof(HDServer).GetField("PortTestResult", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        return handlers == null ? new Delegate[0] : handlers.GetInvocationList();
    }

    [Fact]
    public void J1_StartShowsTheVersionAndTheTwoModeButtons()
    {
        Launch();
        Assert.Equal(HDServer.GetVersion(), ((TextView)Host.View("versionText")).Text);
        Assert.NotNull(Host.View("RNCbutton"));
        Assert.NotNull(Host.View("MNCbutton"));
    }

    [Fact]
    public void J2_ListenerScreenShowsAddressesAndPortAndBackReturns()
    {
        Launch();
        Host.Tap("RNCbutton");
        Assert.Equal(HDServer.GetLocalIPAddress(), ((EditText)Host.View("localIP")).Text);
        // The global address field is expected to hold the loopback literal.
        Assert.Equal("127.0.0.1", ((EditText)Host.View("globalIP")).Text);
        Assert.Equal(Globals.ReceiveNetworkCall_Port, ((EditText)Host.View("port")).Text);
        Assert.Equal(Globals.checkBoxNat, ((CheckBox)Host.View("checkBoxNat")).Checked);
        Assert.False(Host.View("StopButton").Enabled);
        Host.Back();
        Assert.NotNull(Host.View("versionText"));
        Assert.Single(PortTestHandlers());   // the main screen shown twice listens once
        Host.Tap("MNCbutton");
        Assert.Equal(Globals.MakeNetworkCall_IP, ((EditText)Host.View("ip")).Text);
        Assert.Equal(Globals.MakeNetworkCall_Port, ((EditText)Host.View("port")).Text);
        Host.Back();
        // This second Back closes the main screen itself, so no activity remains current.
        Host.Back();
        Assert.Null(Host.Current);
        Assert.Empty(PortTestHandlers());    // the closed activity no longer listens
    }
}
