/*
 * Declares the runtime's thread pool COM interface so the worker and I/O completion thread limits
 * can be read and set.
 */
using System;
using System.Runtime.InteropServices;

namespace Solveto.Win32
{
	/// <summary>
	/// mscoree's ICorThreadpool: the runtime's own thread pool.
	/// </summary>
	[ComImport, Guid("84680D3A-B2C1-46e8-ACC2-DBC0A359159A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICorThreadPool
	{
		/// <summary>
		/// These hold the first eight vtable slots in order, so the three thread-count methods
		/// after them reach the right entries; only their position matters.
		/// </summary>
		void CorRegisterWaitForSingleObject();
		void CorUnregisterWait();
		void CorQueueUserWorkItem();
		void CorCreateTimer();
		void CorChangeTimer();
		void CorDeleteTimer();
		void CorBindIoCompletionCallback();
		void CorCallOrQueueUserWorkItem();
		void CorSetMaxThreads(uint MaxWorkerThreads, uint MaxIOCompletionThreads);
		void CorGetMaxThreads(out uint MaxWorkerThreads, out uint MaxIOCompletionThreads);
		void CorGetAvailableThreads(out uint AvailableWorkerThreads, out uint AvailableIOCompletionThreads);
	}

	/// <summary>
	/// The CorRuntimeHost coclass, which hands out ICorThreadPool.
	/// </summary>
	[ComImport, Guid("CB2F6723-AB3A-11d2-9C40-00C04FA30A3E")]
	internal class CorRuntimeHost
	{
	}
}
