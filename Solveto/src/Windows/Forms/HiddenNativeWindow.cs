/*
 * Creates an invisible, zero-size STATIC window on demand, with caption Text, to receive window
 * messages without showing anything.
 */
using System;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	public class HiddenNativeWindow : NativeWindow, IDisposable
	{
		private const int WS_MINIMIZE = 0x20000000;
		private const int WS_EX_NOACTIVATE = 0x08000000;

		protected string Text = "";

		public HiddenNativeWindow()
		{
		}

		public void Dispose()
		{
			DestroyHandle();
			GC.SuppressFinalize(this);
		}

		protected void EnsureCreateHandle()
		{
			if (Handle != IntPtr.Zero)
				return;
			CreateHandle();
		}

		protected void CreateHandle()
		{
			CreateParams cp = new CreateParams();
			// The caption is taken only at creation, so Text must be set before the handle exists,
			// as DataSenderWindow does.
			cp.Caption = Text;
			cp.ClassName = "STATIC";
			cp.X = cp.Y = cp.Width = cp.Height = 0;
			cp.Style = WS_MINIMIZE;
			cp.ExStyle = 0;
			OperatingSystem os = Environment.OSVersion;
			// The no-activate style is added only on NT-family systems at version 5 or later.
			if (os.Platform == PlatformID.Win32NT && os.Version.Major >= 5)
				cp.ExStyle |= WS_EX_NOACTIVATE;
			CreateHandle(cp);
		}
	}
}
