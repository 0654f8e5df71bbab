// Stand-in for the licence and registration service of the ObvaDex library (the maker's key
// check and its registration server), which can't be had here. It always refuses: no key,
// setting, date or start makes IsRegisteredOrTrial true, and the registration dialog only says
// that registration is not available.
using System;
using System.Windows.Forms;

namespace ObvaDex
{
	public class Register
	{
		/// <summary>How long a trial lasts; kept, but no trial is ever granted here.</summary>
		public static TimeSpan TrialExpireIn;

		/// <summary>The message shown for the features that stop when the trial has expired.</summary>
		public static string ExpiredMessage;

		/// <summary>Not registered, and no trial.</summary>
		public static bool IsRegisteredOrTrial()
		{
			return false;
		}

		/// <summary>Records nothing: this stand-in grants no trial.</summary>
		public static void AllowTrial(Version version, TimeSpan period)
		{
		}

		/// <summary>
		/// Adds the Help menu: an item for the about box and one for registration. fHelpTopics
		/// asks for the library's help topics, which don't exist here.
		/// </summary>
		public static void AddHelpMenuItems(MainMenu menu, bool fHelpTopics)
		{
			MenuItem help = new MenuItem("ヘルプ(&H)");
			help.MenuItems.Add(new MenuItem("ライセンスの登録(&R)...", new EventHandler(OnRegister)));
			help.MenuItems.Add(new MenuItem("-"));
			help.MenuItems.Add(new MenuItem(Application2.Title + " について(&A)", new EventHandler(OnAbout)));
			menu.MenuItems.Add(help);
		}

		private static void OnRegister(object sender, EventArgs e)
		{
			ShowRegisterDialog(BusyState.DefaultOwner);
		}

		private static void OnAbout(object sender, EventArgs e)
		{
			MessageBox.Show(BusyState.DefaultOwner,
				Application2.Title + "\r\nVersion " + Application2.ProductVersion.ToString(3)
				+ (IsRegisteredOrTrial() ? "" : "\r\n\r\n未登録"),
				Application2.Title + " について", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>Says that registration is not available here, and changes nothing.</summary>
		public static void ShowRegisterDialog(IWin32Window owner)
		{
			MessageBox.Show(owner, "この環境ではライセンスの登録はできません。", Application2.Title,
				MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}
}
