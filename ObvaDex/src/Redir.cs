using System;
using System.Diagnostics;
using System.IO;

namespace Solveto.Web.Services.Corp
{
	/// <summary>
	/// Sends the user to a web page.
	/// </summary>
	public class Redir
	{
		/// <summary>
		/// Opens url in the user's browser (xdg-open where the system has it).
		/// </summary>
		public static void GoToWeb(string url)
		{
			const string XdgOpen = "/usr/bin/xdg-open";
			if (File.Exists(XdgOpen))
				Process.Start(XdgOpen, "\"" + url + "\"");
			else
				Process.Start(url);
		}
	}
}
