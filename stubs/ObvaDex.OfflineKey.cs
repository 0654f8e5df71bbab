// Stand-in for the ObvaDex library's offline licence key entry (a key typed in without the
// registration server). No key is accepted here, so the setting changes nothing.
namespace ObvaDex
{
	public class OfflineKey
	{
		/// <summary>Whether the registration dialog offers offline key entry.</summary>
		public static bool AllowOfflineKey;
	}
}
