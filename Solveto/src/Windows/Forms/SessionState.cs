using System.Windows.Forms;
using Solveto.Win32;

namespace Solveto.Windows.Forms
{
	/// <summary>
	/// Follows the end of the Windows session through the messages a form's WndProc passes in.
	/// </summary>
	public class SessionState
	{
		private bool _isEnding;

		/// <summary>
		/// True once WM_QUERYENDSESSION or WM_ENDSESSION has been seen.
		/// </summary>
		public bool IsEnding
		{
			get { return _isEnding; }
		}

		public void WndProc(ref Message m)
		{
			switch ((Win32Window.MessageType)m.Msg)
			{
				case Win32Window.MessageType.QueryEndSession:
				case Win32Window.MessageType.EndSession:
					_isEnding = true;
					break;
			}
		}
	}
}
