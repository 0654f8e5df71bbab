using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;
using ObvaDex;

namespace Solveto.Net
{
	/// <summary>
	/// The proxy that web requests use by default (WebRequest.DefaultWebProxy), kept under the
	/// product's registry key.
	/// </summary>
	public class DefaultProxy : Solveto.Windows.Forms.DialogBase
	{
		private const string AddressName = "ProxyAddress";
		private const string PortName = "ProxyPort";

		private CheckBox UseProxy;
		private TextBox Address;
		private NumericUpDown Port;

		private DefaultProxy()
		{
			Text = "プロキシの設定";
			UseProxy = new CheckBox();
			UseProxy.Text = "プロキシ サーバーを使う(&U)";
			UseProxy.Bounds = new Rectangle(16, 16, 260, 20);
			Label addressLabel = new Label();
			addressLabel.Text = "アドレス(&A):";
			addressLabel.Bounds = new Rectangle(16, 48, 80, 20);
			Address = new TextBox();
			Address.Bounds = new Rectangle(100, 46, 180, 20);
			Label portLabel = new Label();
			portLabel.Text = "ポート(&P):";
			portLabel.Bounds = new Rectangle(16, 80, 80, 20);
			Port = new NumericUpDown();
			Port.Minimum = 1;
			Port.Maximum = 65535;
			Port.Value = 8080;
			Port.Bounds = new Rectangle(100, 78, 80, 20);
			Controls.AddRange(new Control[] { UseProxy, addressLabel, Address, portLabel, Port });

			RegistryKey key = Application2.UserAppDataRegistry;
			string address = (string)key.GetValue(AddressName);
			UseProxy.Checked = address != null && address.Length > 0;
			Address.Text = address;
			Port.Value = Math.Min(Math.Max(Convert.ToInt32(key.GetValue(PortName, 8080)), 1), 65535);
		}

		/// <summary>
		/// OK with an address that WebProxy refuses says so and keeps the dialog open.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (DialogResult == DialogResult.OK && UseProxy.Checked && Address.Text.Trim().Length > 0)
			{
				try
				{
					new WebProxy(Address.Text.Trim(), (int)Port.Value);
				}
				catch (UriFormatException ex)
				{
					Application2.ShowError(this, "プロキシのアドレスが正しくありません。", ex);
					e.Cancel = true;
				}
			}
			base.OnClosing(e);
		}

		/// <summary>
		/// Makes the saved proxy the default one; without one, the system's proxy stays.
		/// </summary>
		public static void Load()
		{
			RegistryKey key = Application2.UserAppDataRegistry;
			string address = (string)key.GetValue(AddressName);
			if (address != null && address.Length > 0)
				WebRequest.DefaultWebProxy = new WebProxy(address, Convert.ToInt32(key.GetValue(PortName, 8080)));
		}

		/// <summary>
		/// Lets the user set the proxy; OK saves it and makes it the default.
		/// </summary>
		public static void ShowCustomizeDialog(IWin32Window owner)
		{
			using (DefaultProxy dlg = new DefaultProxy())
			{
				if (dlg.ShowDialog(owner) != DialogResult.OK)
					return;
				RegistryKey key = Application2.UserAppDataRegistry;
				if (dlg.UseProxy.Checked && dlg.Address.Text.Trim().Length > 0)
				{
					key.SetValue(AddressName, dlg.Address.Text.Trim());
					key.SetValue(PortName, (int)dlg.Port.Value);
					Load();
				}
				else
				{
					key.DeleteValue(AddressName, false);
					WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
				}
			}
		}
	}
}
