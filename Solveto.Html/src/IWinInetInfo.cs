/*
 * Declares the COM IWinInetInfo interface, through which callers read WinInet option values from
 * an object.
 */
namespace Solveto.Html {

#region Imports

using System;
using System.Runtime.InteropServices;

#endregion

[
 ComImport,
 Guid("79eac9d6-bafa-11ce-8c82-00aa004ba90b"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
 ComVisible(true)
]
internal interface IWinInetInfo {
	/// <summary>
	/// pcbBuf passes in pBuffer's size in bytes and returns the number of bytes written.
	/// </summary>
	void QueryOption(int dwOption, IntPtr pBuffer, ref int pcbBuf);
	}

}
