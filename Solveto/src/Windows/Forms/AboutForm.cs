/*
 * Builds an about box on DialogBase: an icon and two labels placed by hand, with the inherited
 * cancel button hidden. Setting ProductDisplayName also sets the window title, and the version
 * label starts with the entry assembly's version until a caller sets ProductDisplayVersionString.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	/// <summary>
	/// The about box: the product's icon, name and version.
	/// </summary>
	public class AboutForm : DialogBase
	{
		private PictureBox IconBox;
		private Label NameLabel;
		private Label VersionLabel;

		public AboutForm()
		{
			IconBox = new PictureBox();
			IconBox.Location = new Point(16, 16);
			IconBox.Size = new Size(32, 32);
			IconBox.SizeMode = PictureBoxSizeMode.StretchImage;
			NameLabel = new Label();
			NameLabel.Location = new Point(64, 16);
			// Width comes from the client size at construction, leaving 64 on the left and 16 on
			// the right; no anchor is set, so resizing later does not change it.
			NameLabel.Size = new Size(ClientSize.Width - 80, 20);
			VersionLabel = new Label();
			VersionLabel.Location = new Point(64, 40);
			VersionLabel.Size = new Size(ClientSize.Width - 80, 20);
			Controls.AddRange(new Control[] { IconBox, NameLabel, VersionLabel });
			bCancel.Visible = false;
			// Runs after VersionLabel exists, since the setter writes to it.
			ProductDisplayVersionString = ProductDisplayVersion.ToString();
		}

		public string ProductDisplayName
		{
			get { return NameLabel.Text; }
			set
			{
				NameLabel.Text = value;
				Text = value + " について";
			}
		}

		public Image ProductIcon
		{
			get { return IconBox.Image; }
			set { IconBox.Image = value; }
		}

		/// <summary>
		/// The version of the program (its entry assembly).
		/// </summary>
		public Version ProductDisplayVersion
		{
			get
			{
				Assembly asm = Assembly.GetEntryAssembly();
				return asm != null ? asm.GetName().Version : new Version(0, 0, 0, 0);
			}
		}

		private string _versionString;
		public string ProductDisplayVersionString
		{
			get { return _versionString; }
			set
			{
				_versionString = value;
				VersionLabel.Text = "バージョン " + value;
			}
		}
	}
}
