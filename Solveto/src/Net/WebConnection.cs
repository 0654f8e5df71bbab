using System;
using System.Windows.Forms;
using Solveto.Windows.Forms;

namespace Solveto.Net
{
	/// <summary>
	/// The state of the connection to the Internet.
	/// </summary>
	public class WebConnection
	{
		/// <summary>
		/// Working offline: timed updates are skipped.
		/// </summary>
		public static bool IsGlobalOffline;

		private static Command _OfflineCommand;

		/// <summary>
		/// The File menu's command that toggles offline work; checked while offline.
		/// </summary>
		public static Command OfflineCommand
		{
			get
			{
				if (_OfflineCommand == null)
					_OfflineCommand = new Command("WorkOffline", "オフライン作業(&W)", -1,
						new EventHandler(OnOfflineExecute), new EventHandler(OnOfflineUpdate), Shortcut.None);
				return _OfflineCommand;
			}
		}

		private static void OnOfflineExecute(object sender, EventArgs e)
		{
			IsGlobalOffline = !IsGlobalOffline;
		}

		private static void OnOfflineUpdate(object sender, EventArgs e)
		{
			((Command)sender).Checked = IsGlobalOffline;
		}

		/// <summary>
		/// Makes sure the connection is up before an update. Windows dials a dial-up connection
		/// here; this machine has nothing to dial.
		/// </summary>
		public static void Ping(IWin32Window owner)
		{
		}
	}
}
