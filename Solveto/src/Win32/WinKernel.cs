/*
 * Declares kernel32 entry points for temporary file names, anonymous and named pipes and system
 * message text, with enums for the pipe open-mode and pipe-mode flags.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Solveto.Win32
{
	/// <summary>
	/// kernel32 declarations, in the form their callers use them.
	/// </summary>
	public class WinKernel
	{
		/// <summary>
		/// The handle CreateNamedPipe returns on failure; compare its result against this, not
		/// IntPtr.Zero.
		/// </summary>
		public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		/// <summary>
		/// Values of PIPE_ACCESS_INBOUND and PIPE_ACCESS_OUTBOUND; Duplex is the two combined.
		/// </summary>
		public enum PipeAccess : uint
		{
			Inbound		= 1,
			Outbound	= 2,
			Duplex		= 3,
		}

		public enum PipeMode : uint
		{
			/// <summary>
			/// Byte type, byte read mode and blocking wait, all of whose flags are zero.
			/// </summary>
			Byte		= 0,
		}

		/// <summary>
		/// lpTempFileName needs room for MAX_PATH characters; the result is 0 on failure.
		/// </summary>
		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Auto)]
		public static extern uint GetTempFileName(string lpPathName, string lpPrefixString, uint uUnique, StringBuilder lpTempFileName);

		/// <summary>
		/// Marshaled AsAny, so null can be passed for default security attributes.
		/// </summary>
		[DllImport("kernel32", SetLastError=true)]
		public static extern bool CreatePipe(out IntPtr hReadPipe, out IntPtr hWritePipe, [MarshalAs(UnmanagedType.AsAny)] object lpPipeAttributes, int nSize);

		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Auto)]
		public static extern IntPtr CreateNamedPipe(string lpName, PipeAccess dwOpenMode, PipeMode dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut, [MarshalAs(UnmanagedType.AsAny)] object lpSecurityAttributes);

		[DllImport("kernel32", SetLastError=true)]
		public static extern bool ConnectNamedPipe(IntPtr hNamedPipe, [MarshalAs(UnmanagedType.AsAny)] object lpOverlapped);

		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Auto)]
		public static extern int FormatMessage(int dwFlags, [MarshalAs(UnmanagedType.AsAny)] object lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, [MarshalAs(UnmanagedType.AsAny)] object Arguments);
	}
}
