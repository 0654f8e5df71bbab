using System.Windows.Forms;

namespace ObvaDex
{
	/// <summary>
	/// The busy/wait state of the application.
	/// </summary>
	public class BusyState
	{
		/// <summary>
		/// The window that owns the busy/wait UI.
		/// </summary>
		public static Form DefaultOwner;
	}
}
