/*
 * Wraps Win32 pipe handles in FileStream objects so pipes can be used with ordinary stream code.
 * The constructor creates the server end of a named pipe through CreateHandle, which turns the
 * FileAccess value into a pipe direction, and the caller then calls Connect to wait for a client
 * before reading or writing. Create builds an anonymous pipe and returns its read and write ends
 * as two separate streams.
 */
using System;
using System.IO;
using Solveto.Win32;

namespace Solveto.IO
{
	/// <summary>
	/// Abstraction of named and unnamed pipes.
	/// </summary>
	public class PipeStream : FileStream
	{
		#region Constructors

		public PipeStream(string name, FileAccess access) : base(CreateHandle(name, access), access)
		{
		}

		public static void Create(out FileStream read, out FileStream write)
		{
			// Zero asks CreatePipe to use the system's default buffer size.
			int bufferSize = 0;
			IntPtr handleRead;
			IntPtr handleWrite;

			if(!WinKernel.CreatePipe(out handleRead, out handleWrite, null, bufferSize))
				throw new System.ComponentModel.Win32Exception();

			// Each end becomes its own stream, so both must be closed to release both handles.
			read = new FileStream(handleRead, FileAccess.Read);
			write = new FileStream(handleWrite, FileAccess.Write);
		}

		private static IntPtr CreateHandle(string name, FileAccess access)
		{
			WinKernel.PipeAccess pipeAccess;
			switch(access)
			{
				case(FileAccess.Read):	pipeAccess = WinKernel.PipeAccess.Inbound;	break;
				case(FileAccess.Write):	pipeAccess = WinKernel.PipeAccess.Outbound;	break;
				case(FileAccess.ReadWrite):	pipeAccess = WinKernel.PipeAccess.Duplex;	break;
				// Any value outside Read, Write and ReadWrite is rejected before a pipe is
				// created.
				default:	throw new ArgumentException(access.ToString() + " unknown", "FileAccess");
			}

			// The same 256-byte size is used for both the outbound and inbound buffers.
			uint bufferSize		= 256;
			uint defaultTimeout	= 0;

			IntPtr handle = WinKernel.CreateNamedPipe
			(
				name,
				pipeAccess,
				WinKernel.PipeMode.Byte,
				255u,
				bufferSize,
				bufferSize,
				defaultTimeout,
				null
			);

			// Win32Exception takes the last Win32 error, so the failure reason from
			// CreateNamedPipe is kept.
			if(handle == WinKernel.INVALID_HANDLE_VALUE)
				throw new System.ComponentModel.Win32Exception();

			return handle;
		}
		#endregion

		#region Interface

		/// <summary>
		/// Blocks until a client opens the pipe, because no overlapped structure is passed. A
		/// client that opened it already (ERROR_PIPE_CONNECTED) is connected too.
		/// </summary>
		public void Connect()
		{
			if(!WinKernel.ConnectNamedPipe(this.Handle, null)
				&& System.Runtime.InteropServices.Marshal.GetLastWin32Error() != 535)
				throw new System.ComponentModel.Win32Exception();
		}
		#endregion
	}
}
