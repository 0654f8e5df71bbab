using System;
using System.IO;
using Microsoft.Win32;
using ObvaDex;
using Xunit;

namespace RalneRo.Tests
{
	public class ObvaDexTests
	{
		[Fact]
		public void UserAppDataRegistryTakesOverFromOlderVersionOnly()
		{
			// Each test starts the application first; this one reads the product's name and
			// version from it.
			TestApp.Start();
			Version v = Application2.ProductVersion;
			string root = @"Software\" + Application2.NeutralCompanyName + @"\" + Application2.ProductName;
			Registry.CurrentUser.DeleteSubKeyTree(root, false);
			// For product version 3.x the keys are "2.9.0" and "4.0.0". Only the older one may be
			// taken over, so "Old" must show up and "New" must not.
			using (RegistryKey older = Registry.CurrentUser.CreateSubKey(root + @"\" + (v.Major - 1) + ".9.0"))
				older.SetValue("Old", "o");
			using (RegistryKey newer = Registry.CurrentUser.CreateSubKey(root + @"\" + (v.Major + 1) + ".0.0"))
				newer.SetValue("New", "n");
			Application2.UserAppDataRegistryFormat = Application2.DefaultUserAppDataRegistryFormat;
			RegistryKey key = Application2.UserAppDataRegistry;
			Assert.Equal("o", key.GetValue("Old"));
			Assert.Null(key.GetValue("New"));
			Assert.True(Application2.RegistryTakeOverVersion < v);
			Registry.CurrentUser.DeleteSubKeyTree(root, false);
			Application2.UserAppDataRegistryFormat = Application2.DefaultUserAppDataRegistryFormat;
		}

		[Fact]
		public void AppMessageTrySendWritesReport()
		{
			TestApp.Start();
			string marker = Guid.NewGuid().ToString();
			// Adds the thread details the "Thread " assertion looks for. The finally block removes
			// the handler so later sends stay unaffected.
			EventHandler add = delegate { AppMessage.AddErrorInfo(System.Threading.Thread.CurrentThread, false); };
			AppMessage.BeforeSendError += add;
			try
			{
				AppMessage.TrySend(null, "message " + marker, new InvalidOperationException("boom"));
			}
			finally
			{
				AppMessage.BeforeSendError -= add;
			}
			string log = File.ReadAllText(AppMessage.LogPath);
			// The log can hold earlier reports, so only the text after this run's marker is
			// checked.
			int at = log.IndexOf(marker);
			Assert.True(at >= 0);
			Assert.Contains("InvalidOperationException: boom", log.Substring(at));
			Assert.Contains("Thread ", log.Substring(at));
		}
	}
}
