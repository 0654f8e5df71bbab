// Stand-in for the ObvaDex error-report service, which sends a report to the maker's server.
// That server can't be had: a report (the message, the exception with its stack, and what
// AddErrorInfo and the BeforeSendError handlers add) is written to AppMessage.log under the
// user's application data and to standard error, unless DisableErrorServer is set.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ObvaDex
{
	public class AppMessage
	{
		/// <summary>When set, no report is written.</summary>
		public static bool DisableErrorServer;

		/// <summary>The version of the browser control (the stand-in for Internet Explorer).</summary>
		public static string IeVersion = "6.0 (stand-in)";

		/// <summary>Raised before a report is made, so handlers can add to it with AddErrorInfo.</summary>
		public static event EventHandler BeforeSendError;

		private static StringBuilder Report;

		public static string LogPath
		{
			get
			{
				return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Application2.NeutralCompanyName), "AppMessage.log");
			}
		}

		/// <summary>Adds a thread's name and state to the report being made.</summary>
		public static void AddErrorInfo(Thread thread, bool fCurrentStack)
		{
			StringBuilder report = Report;
			if (report == null || thread == null)
				return;
			report.AppendFormat("Thread {0}: {1}\r\n", thread.Name, thread.ThreadState);
			if (fCurrentStack && thread == Thread.CurrentThread)
				report.AppendLine(Environment.StackTrace);
		}

		public static void TrySend(IWin32Window owner, Exception err)
		{
			TrySend(owner, null, err);
		}

		/// <summary>Writes the report; any failure to write it is ignored.</summary>
		public static void TrySend(IWin32Window owner, string message, Exception err)
		{
			if (DisableErrorServer)
				return;
			lock (typeof(AppMessage))
			{
				try
				{
					Report = new StringBuilder();
					Report.AppendFormat("[{0:u}] {1} {2}\r\n", DateTime.Now, Application2.Title, Application2.ProductVersion);
					if (message != null)
						Report.AppendLine(message);
					if (err != null)
						Report.AppendLine(err.ToString());
					if (BeforeSendError != null)
						BeforeSendError(owner, EventArgs.Empty);
					string text = Report.ToString();
					Console.Error.Write(text);
					Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
					File.AppendAllText(LogPath, text + "\r\n", Encoding.UTF8);
				}
				catch (Exception)
				{
				}
				finally
				{
					Report = null;
				}
			}
		}
	}
}
