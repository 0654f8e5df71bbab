using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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
			TestApp.Start();
			Version v = Application2.ProductVersion;
			string root = @"Software\" + Application2.NeutralCompanyName + @"\" + Application2.ProductName;
			Registry.CurrentUser.DeleteSubKeyTree(root, false);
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
			int at = log.IndexOf(marker);
			Assert.True(at >= 0);
			Assert.Contains("InvalidOperationException: boom", log.Substring(at));
			Assert.Contains("Thread ", log.Substring(at));
		}

		[Fact]
		public void ProxyDialogKeepsARefusedAddressUnsaved()
		{
			TestApp.Start();
			RegistryKey key = Application2.UserAppDataRegistry;
			key.SetValue("ProxyAddress", "proxy.invalid");
			bool keptOpen = false;
			using (Timer user = new Timer())
			try
			{
				user.Interval = 50;
				user.Tick += delegate
				{
					Form dialog = Application.OpenForms.OfType<Solveto.Net.DefaultProxy>().SingleOrDefault();
					if (dialog == null || Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm"))
						return;
					if (dialog.Controls.OfType<TextBox>().Single().Text != "bad host")
					{
						dialog.Controls.OfType<TextBox>().Single().Text = "bad host";
						((Button)dialog.Controls["bOK"]).PerformClick();
						return;
					}
					keptOpen = true;
					((Button)dialog.Controls["bCancel"]).PerformClick();
				};
				user.Start();
				Assert.Equal(1, TestApp.CloseMessageBoxes(() => Solveto.Net.DefaultProxy.ShowCustomizeDialog(null)));
				Assert.True(keptOpen);
				Assert.Equal("proxy.invalid", key.GetValue("ProxyAddress"));
			}
			finally
			{
				key.DeleteValue("ProxyAddress", false);
			}
		}
	}
}
