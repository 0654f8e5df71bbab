using System;
using Solveto.Win32;

namespace Solveto.Windows.Forms
{
	/// <summary>
	/// One running instance of a program per user: the first instance's hidden window receives
	/// what later instances send it.
	/// </summary>
	public class SingleInstance
	{
		private readonly DataSenderWindow Window;
		private readonly bool _isCreated = true;

		/// <summary>
		/// The instance is named after type; handler receives the data later instances send.
		/// </summary>
		public SingleInstance(Type type, DataReceivedEventHandler handler)
		{
			string name = type.FullName + "." + Environment.UserName;
			Window = new DataSenderWindow(name);
			foreach (IntPtr hWnd in WinUser.FindWindows(null, name))
				if (hWnd != Window.Handle)
					_isCreated = false;
			if (!_isCreated)
				return;
			WinUser.SetWindowText(Window.Handle, name);
			Window.DataReceived += handler;
		}

		/// <summary>
		/// True in the first instance; false when another instance was already running.
		/// </summary>
		public bool IsCreated
		{
			get { return _isCreated; }
		}

		/// <summary>
		/// Sends data to the first instance; false when there is none.
		/// </summary>
		public bool SendData(string data)
		{
			return Window.SendData(data);
		}
	}
}
