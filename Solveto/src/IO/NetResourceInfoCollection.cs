using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Solveto.IO
{
	/// <summary>
	/// The network resources connected on this machine (mpr.dll).
	/// </summary>
	public class NetResourceInfoCollection
	{
		public static readonly NetResourceInfoCollection LocalMachine = new NetResourceInfoCollection();

		private const int NO_ERROR = 0;

		[DllImport("mpr", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern int WNetGetConnection(string lpLocalName, StringBuilder lpRemoteName, ref int lpnLength);

		/// <summary>
		/// Maps a path on a mapped drive ("Z:\dir") to its UNC path ("\\server\share\dir"); any
		/// other path comes back as it is.
		/// </summary>
		public string GetRemotePath(string path)
		{
			if (path == null || path.Length < 2 || path[1] != ':')
				return path;
			StringBuilder sb = new StringBuilder(IOUtilities.MAX_PATH);
			int length = sb.Capacity;
			if (WNetGetConnection(path.Substring(0, 2), sb, ref length) != NO_ERROR)
				return path;
			return sb.ToString() + path.Substring(2);
		}
	}
}
