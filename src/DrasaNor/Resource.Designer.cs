#pragma warning disable 1591

namespace DrasaNor {
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public static void UpdateIdValues() {
		}
		
		public class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public class Color {
			
			public const int edittext_background_color = 2131099648;
			
			public const int edittext_font_color = 2131099649;
			
			public const int edittext_hint_color = 2131099651;
			
			public const int white = 2131099652;
			
			public const int textview_font_color = 2131099650;
			
			static Color() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Color() {
			}
		}
		
		public class Drawable {
			
			public const int add = 2130837504;
			
			public const int @checked = 2130837505;
			
			public const int device = 2130837506;
			
			public const int edit = 2130837507;
			
			public const int edittext_cursor = 2130837508;
			
			public const int patternbutton = 2130837509;
			
			public const int patterncheckbox = 2130837510;
			
			public const int patterntitle = 2130837511;
			
			public const int rule = 2130837512;
			
			public const int switch_track_off = 2130837513;
			
			public const int switch_track_on = 2130837514;
			
			public const int text_field = 2130837515;
			
			public const int thumb = 2130837516;
			
			public const int thumb_size = 2130837517;
			
			public const int track = 2130837518;
			
			public const int @unchecked = 2130837519;
			
			public const int icon_right_64 = 2130837520;
			
			public const int icon_settings_64 = 2130837521;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public class Id {
			
			public const int TableEmpty = 2131296256;
			
			public const int WiFiTable = 2131296275;
			
			public const int autoWiFiName = 2131296277;
			
			public const int btnSave = 2131296288;
			
			public const int chkSaveLastValues = 2131296293;
			
			public const int chkShowPassword = 2131296280;
			
			public const int imageView1 = 2131296260;
			
			public const int imageView2 = 2131296267;
			
			public const int menu_refresh = 2131296294;
			
			public const int prefs_content = 2131296291;
			
			public const int progressBar = 2131296290;
			
			public const int relativeLayout1 = 2131296287;
			
			public const int relativeLayout2 = 2131296289;
			
			public const int rootLayout = 2131296273;
			
			public const int scrollView1 = 2131296274;
			
			public const int tableRow1 = 2131296257;
			
			public const int tableRow2 = 2131296259;
			
			public const int tableRow3 = 2131296262;
			
			public const int tableRow4 = 2131296264;
			
			public const int tableRow5 = 2131296266;
			
			public const int tableRow6 = 2131296269;
			
			public const int tableRow7 = 2131296271;
			
			public const int textViewObject = 2131296285;
			
			public const int textViewPCNAddress = 2131296281;
			
			public const int textViewPort = 2131296283;
			
			public const int textViewWiFiName = 2131296276;
			
			public const int textViewWifiPassword = 2131296278;
			
			public const int txtAtention = 2131296258;
			
			public const int txtComment = 2131296272;
			
			public const int txtNotify = 2131296270;
			
			public const int txtObject = 2131296286;
			
			public const int txtPCNAddress = 2131296282;
			
			public const int txtPCNPort = 2131296284;
			
			public const int txtPIN = 2131296265;
			
			public const int txtPattern = 2131296268;
			
			public const int txtPort = 2131296292;
			
			public const int txtSettings = 2131296261;
			
			public const int txtTelephone = 2131296263;
			
			public const int txtWifiPassword = 2131296279;
			
			public const int save = 2131296295;
			
			public const int CheckPassword = 2131296296;
			
			public const int WiFiNames = 2131296297;
			
			public const int WiFiPassword = 2131296298;
			
			public const int PCNAddress = 2131296299;
			
			public const int PCNPort = 2131296300;
			
			public const int PCNObject = 2131296301;
			
			public const int svPanelSettings = 2131296302;
			
			public const int ReadSettingsProgressBar = 2131296303;
			
			public const int tl_wifi_objects = 2131296304;
			
			public const int sectingsitem = 2131296305;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public class Layout {
			
			public const int EmptyList = 2130968576;
			
			public const int Main = 2130968577;
			
			public const int Pattern = 2130968578;
			
			public const int Settings = 2130968579;
			
			public const int Activity_Main = 2130968580;
			
			public const int PatternLayout = 2130968581;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public class Menu {
			
			public const int menuMain = 2131230720;
			
			public const int main_menu = 2131230721;
			
			static Menu() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Menu() {
			}
		}
		
		public class Mipmap {
			
			public const int Icon = 2130903040;
			
			public const int refresh = 2130903041;
			
			public const int settings = 2130903042;
			
			static Mipmap() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Mipmap() {
			}
		}
		
		public class String {
			
			public const int ApplicationName = 2131034113;
			
			public const int CreatePattern = 2131034114;
			
			public const int DefaultObject = 2131034121;
			
			public const int DefaultPort = 2131034120;
			
			public const int EditPattern = 2131034115;
			
			public const int PatternsList = 2131034117;
			
			public const int RequestPassword = 2131034116;
			
			public const int Settings = 2131034118;
			
			public const int TimeStampServer = 2131034119;
			
			public const int app_name = 2131034112;
			
			public const int NameConfigure = 2131034122;
			
			public const int pcnObjNumberValue = 2131034123;
			
			public const int pcnPortValue = 2131034124;
			
			public const int program_name = 2131034125;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
		
		public class Style {
			
			public const int CustomTheme = 2131165184;
			
			public const int PopupMenu = 2131165185;
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
