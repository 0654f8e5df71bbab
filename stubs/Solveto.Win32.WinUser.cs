// Stand-in for user32's window lookup (FindWindow by caption) and WM_COPYDATA, which this
// machine lacks: windows given a caption with SetWindowText are listed in a folder under the
// temporary folder, and a WM_COPYDATA to a window of another process travels over a loopback
// socket to that process, whose UI thread hands it to the window's WndProc as Windows would.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Solveto.Win32
{
	public class WinUser
	{
		public enum WindowMessage
		{
			CopyData = 0x004A,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			private IntPtr dwData;
			private int cbData;
			private IntPtr lpData;

			public COPYDATASTRUCT(IntPtr tag, int cb, IntPtr data)
			{
				dwData = tag;
				cbData = cb;
				lpData = data;
			}

			public IntPtr Tag { get { return dwData; } }

			public byte[] Data
			{
				get
				{
					byte[] data = new byte[cbData];
					if (cbData > 0)
						Marshal.Copy(lpData, data, 0, cbData);
					return data;
				}
			}

			public string StringData { get { return Marshal.PtrToStringUni(lpData); } }
		}

		private class LocalWindow
		{
			public IntPtr Handle;
			public string Caption;
			public SynchronizationContext Context;
		}

		private static readonly Hashtable LocalWindows = new Hashtable();
		private static TcpListener Listener;

		private static string Folder
		{
			get { return Path.Combine(Path.GetTempPath(), "Solveto.WinUser." + Environment.UserName); }
		}

		private static int ProcessId
		{
			get { return Process.GetCurrentProcess().Id; }
		}

		/// <summary>
		/// Gives the window a caption by which FindWindows finds it, from any process; call it on
		/// the window's thread.
		/// </summary>
		public static bool SetWindowText(IntPtr hWnd, string text)
		{
			lock (LocalWindows)
			{
				LocalWindow w = new LocalWindow();
				w.Handle = hWnd;
				w.Caption = text;
				w.Context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
				LocalWindows[hWnd] = w;
				if (Listener == null)
				{
					Listener = new TcpListener(IPAddress.Loopback, 0);
					Listener.Start();
					Thread t = new Thread(Listen);
					t.IsBackground = true;
					t.Name = "WinUser.CopyData";
					t.Start();
				}
				Directory.CreateDirectory(Folder);
				File.WriteAllText(Path.Combine(Folder, ProcessId + "-" + hWnd.ToInt64()),
					text + "\n" + ((IPEndPoint)Listener.LocalEndpoint).Port);
			}
			return true;
		}

		/// <summary>
		/// The windows whose caption is caption: this process's own handles, and a handle for
		/// each window of another process that is still running.
		/// </summary>
		public static IntPtr[] FindWindows(string className, string caption)
		{
			ArrayList found = new ArrayList();
			if (!Directory.Exists(Folder))
				return new IntPtr[0];
			foreach (string path in Directory.GetFiles(Folder))
			{
				string[] name = Path.GetFileName(path).Split('-');
				string[] lines;
				int pid;
				try
				{
					lines = File.ReadAllText(path).Split('\n');
					pid = int.Parse(name[0]);
					if (pid != ProcessId)
						new TcpClient("127.0.0.1", int.Parse(lines[1])).Close();
				}
				catch (Exception)
				{
					// a window of a process that has ended
					try { File.Delete(path); } catch (Exception) {}
					continue;
				}
				if (lines[0] != caption)
					continue;
				IntPtr handle = new IntPtr(long.Parse(name[1]));
				if (pid == ProcessId)
				{
					if (LocalWindows.ContainsKey(handle))
						found.Add(handle);
					continue;
				}
				found.Add(Remote(pid, int.Parse(lines[1])));
			}
			return (IntPtr[])found.ToArray(typeof(IntPtr));
		}

		private static readonly ArrayList RemoteWindows = new ArrayList();

		/// <summary>A handle here for a window of another process (its listening port).</summary>
		private static IntPtr Remote(int pid, int port)
		{
			lock (RemoteWindows)
			{
				RemoteWindows.Add(port);
				return new IntPtr(-RemoteWindows.Count);
			}
		}

		/// <summary>
		/// Sends WM_COPYDATA and returns what the window's WndProc answered in Result.
		/// </summary>
		public static int SendMessageCopyData(IntPtr hWnd, WindowMessage msg, IntPtr wParam, ref COPYDATASTRUCT cds)
		{
			LocalWindow local = (LocalWindow)LocalWindows[hWnd];
			if (local != null)
				return Deliver(local, wParam, cds.Tag, cds.Data);
			int port;
			lock (RemoteWindows)
			{
				int index = -(int)hWnd.ToInt64() - 1;
				if (index < 0 || index >= RemoteWindows.Count)
					return 0;
				port = (int)RemoteWindows[index];
			}
			using (TcpClient client = new TcpClient("127.0.0.1", port))
			{
				BinaryWriter writer = new BinaryWriter(client.GetStream());
				byte[] data = cds.Data;
				writer.Write(cds.Tag.ToInt64());
				writer.Write(data.Length);
				writer.Write(data);
				writer.Flush();
				return new BinaryReader(client.GetStream()).ReadInt32();
			}
		}

		private static void Listen()
		{
			while (true)
			{
				try
				{
					// Waits in short sleeps, not in a blocking accept, which the runtime can't
					// always stop when the program ends.
					if (!Listener.Pending())
					{
						Thread.Sleep(50);
						continue;
					}
					using (TcpClient client = Listener.AcceptTcpClient())
					{
						BinaryReader reader = new BinaryReader(client.GetStream());
						IntPtr tag = new IntPtr(reader.ReadInt64());
						byte[] data = reader.ReadBytes(reader.ReadInt32());
						int result = 0;
						LocalWindow[] windows;
						lock (LocalWindows)
						{
							windows = new LocalWindow[LocalWindows.Count];
							LocalWindows.Values.CopyTo(windows, 0);
						}
						foreach (LocalWindow w in windows)
							result |= Deliver(w, IntPtr.Zero, tag, data);
						new BinaryWriter(client.GetStream()).Write(result);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>Hands WM_COPYDATA to the window's WndProc on its own thread.</summary>
		private static int Deliver(LocalWindow w, IntPtr wParam, IntPtr tag, byte[] data)
		{
			int result = 0;
			SendOrPostCallback call = delegate
			{
				NativeWindow window = NativeWindow.FromHandle(w.Handle);
				if (window == null)
					return;
				IntPtr buffer = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
				IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
				try
				{
					Marshal.Copy(data, 0, buffer, data.Length);
					Marshal.StructureToPtr(new COPYDATASTRUCT(tag, data.Length, buffer), lParam, false);
					Message m = Message.Create(w.Handle, (int)WindowMessage.CopyData, wParam, lParam);
					object[] args = new object[] { m };
					typeof(NativeWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, args);
					result = ((Message)args[0]).Result.ToInt32();
				}
				finally
				{
					Marshal.FreeHGlobal(lParam);
					Marshal.FreeHGlobal(buffer);
				}
			};
			if (SynchronizationContext.Current == w.Context)
				call(null);
			else
				w.Context.Send(call, null);
			return result;
		}
	}
}
