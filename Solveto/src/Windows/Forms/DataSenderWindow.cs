/*
 * Lets processes exchange strings through hidden windows that share a caption. SendData sends the
 * text by WM_COPYDATA to every other window that WinUser.FindWindows returns for this window's
 * caption. WndProc turns an incoming copy whose tag matches into a DataReceived event.
 */
using System;
using Solveto.Win32;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Solveto.Windows.Forms
{

	public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);

	public class DataSenderWindow : HiddenNativeWindow
	{
		/// <summary>
		/// Sender and receiver compare against this same value, and copies carrying any other tag
		/// are ignored.
		/// </summary>
		static private IntPtr DefaultTag;

		public event DataReceivedEventHandler DataReceived;
		public DataSenderWindow(string name)
		{
			Text = name;
			EnsureCreateHandle();
		}

		private IntPtr[] FindWindows()
		{
			return Win32.WinUser.FindWindows(null, Text);
		}

		/// <summary>
		/// Sending stops at the first window that refuses the data and returns false. True means at
		/// least one other window accepted, and false also covers finding no other window.
		/// </summary>
		public bool SendData(string data)
		{
			IntPtr[] windows = FindWindows();
			EnsureCreateHandle();
			IntPtr hWnd = Handle;
			bool fLast = false;
			foreach (IntPtr wnd in windows)
			{
				if (wnd==hWnd)
					continue;
				if (!SendData(wnd, data))
					return false;
				fLast = true;
			}
			return fLast;
		}

		private bool SendData(IntPtr hWndDestination, string data)
		{
			return SendData(hWndDestination, DefaultTag, data);
		}

		private bool SendData(IntPtr hWndDestination, IntPtr tag, string data)
		{
			IntPtr buffer = Marshal.StringToHGlobalUni(data);
			try
			{
				// The byte count covers the UTF-16 characters plus the terminating null, so "abc"
				// gives 8 bytes. The buffer can be freed afterwards because SendMessage returns
				// only after the receiver has handled the message.
				return SendData(hWndDestination, tag, (data.Length+1)*2, buffer);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		private bool SendData(IntPtr hWndDestination, IntPtr tag, int cb, IntPtr data)
		{
			EnsureCreateHandle();
			Win32.WinUser.COPYDATASTRUCT cds = new Win32.WinUser.COPYDATASTRUCT(tag, cb, data);
			// A nonzero reply means the receiver set m.Result, as WndProc does below.
			return Win32.WinUser.SendMessageCopyData(hWndDestination, WinUser.WindowMessage.CopyData, Handle, ref cds)!=0;
		}

		protected override void WndProc(ref Message m)
		{
			WinUser.WindowMessage wm = (WinUser.WindowMessage)m.Msg;
			if (wm==WinUser.WindowMessage.CopyData)
			{
				// With no subscribers, or with a different tag, the copy is neither answered nor
				// passed on to the base class.
				if (DataReceived != null)
				{
					DataReceivedEventArgs e = new DataReceivedEventArgs(m.LParam);
					if (e.Tag != DefaultTag)
						return;
					m.Result = (IntPtr)1;
					DataReceived(this, e);
				}
			}
			else
			{
				base.WndProc (ref m);
			}
		}
	}

	public class DataReceivedEventArgs: EventArgs
	{
		private Solveto.Win32.WinUser.COPYDATASTRUCT _data;

		/// <summary>
		/// The structure is read from LParam, which points at the sender's buffer and is only
		/// readable while the message is being handled.
		/// </summary>
		public DataReceivedEventArgs(IntPtr cd)
		{
			_data = (Solveto.Win32.WinUser.COPYDATASTRUCT)
				Marshal.PtrToStructure(cd, typeof(Solveto.Win32.WinUser.COPYDATASTRUCT));
		}
	
		public IntPtr Tag
		{
			get
			{
				return _data.Tag;
			}
		}

		public byte[] Data
		{
			get
			{
				return _data.Data;
			}
		}

		public string StringData
		{
			get
			{
				return _data.StringData;
			}
		}
	}

}
