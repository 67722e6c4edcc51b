namespace DorveLix
{
[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
public class Resource {
	static Resource ()
	{
		global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
	}
	public static void UpdateIdValues ()
	{
	}
	
	public class Attribute
	{
		
		static Attribute ()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
		
		private Attribute ()
		{
		}
	}
	
	public class Color
	{
		
		// aapt resource value: 0x7f050000
		public const int myBlue = 2131034112;
		
		static Color ()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
		
		private Color ()
		{
		}
	}
	
	public class Drawable
	{
		
		// aapt resource value: 0x7f020000
		public const int appi = 2130837504;
		
		// aapt resource value: 0x7f020001
		public const int HDServerLogo = 2130837505;
		
		// aapt resource value: 0x7f020002
		public const int logoGradient = 2130837506;
		
		// aapt resource value: 0x7f020003
		public const int sig0 = 2130837507;
		
		// aapt resource value: 0x7f020004
		public const int sig1 = 2130837508;
		
		// aapt resource value: 0x7f020005
		public const int sig2 = 2130837509;
		
		// aapt resource value: 0x7f020006
		public const int sig3 = 2130837510;
		
		// aapt resource value: 0x7f020007
		public const int sig4 = 2130837511;
		
		// aapt resource value: 0x7f020008
		public const int sig5 = 2130837512;
		
		// aapt resource value: 0x7f020009
		public const int sig_absent = 2130837513;

		
		static Drawable ()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
		
		private Drawable ()
		{
		}
	}
	
	public class Id
	{
		
		// aapt resource value: 0x7f08000d
		public const int ConnectButton = 2131230733;
		
		// aapt resource value: 0x7f08000e
		public const int DisconnectButton = 2131230734;
		
		// aapt resource value: 0x7f080006
		public const int MNCbutton = 2131230726;
		
		// aapt resource value: 0x7f080007
		public const int MyButton = 2131230727;
		
		// aapt resource value: 0x7f080008
		public const int MyButton2 = 2131230728;
		
		// aapt resource value: 0x7f080009
		public const int MyButton3 = 2131230729;
		
		// aapt resource value: 0x7f080005
		public const int RNCbutton = 2131230725;
		
		// aapt resource value: 0x7f080018
		public const int StartButton = 2131230744;
		
		// aapt resource value: 0x7f080019
		public const int StopButton = 2131230745;
		
		// aapt resource value: 0x7f08001a
		public const int TestPortsButton = 2131230746;
		
		// aapt resource value: 0x7f080017
		public const int checkBoxNat = 2131230743;
		
		// aapt resource value: 0x7f08000f
		public const int globalIP = 2131230735;
		
		// aapt resource value: 0x7f080000
		public const int imageView1 = 2131230720;
		
		// aapt resource value: 0x7f08000b
		public const int ip = 2131230731;
		
		// aapt resource value: 0x7f080001
		public const int linearLayout1 = 2131230721;
		
		// aapt resource value: 0x7f080010
		public const int localIP = 2131230736;
		
		// aapt resource value: 0x7f080002
		public const int notificationText1 = 2131230722;
		
		// aapt resource value: 0x7f08000c
		public const int port = 2131230732;
		
		// aapt resource value: 0x7f080015
		public const int port21 = 2131230741;
		
		// aapt resource value: 0x7f080014
		public const int port22 = 2131230740;
		
		// aapt resource value: 0x7f080016
		public const int port25 = 2131230742;
		
		// aapt resource value: 0x7f080013
		public const int port443 = 2131230739;
		
		// aapt resource value: 0x7f080011
		public const int port80 = 2131230737;
		
		// aapt resource value: 0x7f080012
		public const int port8080 = 2131230738;
		
		// aapt resource value: 0x7f080003
		public const int progressBar1 = 2131230723;
		
		// aapt resource value: 0x7f08000a
		public const int textView1 = 2131230730;
		
		// aapt resource value: 0x7f080004
		public const int versionText = 2131230724;
		
		static Id ()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
		
		private Id ()
		{
		}
	}
	
	public class Layout
	{
		
		// aapt resource value: 0x7f030000
		public const int custom_notification = 2130903040;
		
		// aapt resource value: 0x7f030001
		public const int layout1 = 2130903041;
		
		// aapt resource value: 0x7f030002
		public const int Main = 2130903042;
		
		// aapt resource value: 0x7f030003
		public const int MakeNetworkCall = 2130903043;
		
		// aapt resource value: 0x7f030004
		public const int ReceiveNetworkCall = 2130903044;
		
		static Layout ()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
		
		private Layout ()
		{
		}
	}
	
	public class String
	{
		
		// aapt resource value: 0x7f060001
		public const int ApplicationName = 2131099649;
		
		// aapt resource value: 0x7f060000
		public const int Hello = 2131099648;
		
		static String ()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
		
		private String ()
		{
		}
	}
	
	public class Style
	{
		
		// aapt resource value: 0x7f070000
		public const int Button = 2131165184;
		
		// aapt resource value: 0x7f070002
		public const int CheckBox = 2131165186;
		
		// aapt resource value: 0x7f070004
		public const int EditText = 2131165188;
		
		// aapt resource value: 0x7f070003
		public const int PortTextView = 2131165187;
		
		// aapt resource value: 0x7f070001
		public const int TextView = 2131165185;
		
		static Style ()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
		
		private Style ()
		{
		}
	}
	
	public class Xml
	{
		
		// aapt resource value: 0x7f040000
		public const int device_filter = 2130968576;
		
		static Xml ()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
		
		private Xml ()
		{
		}
	}
}
}
