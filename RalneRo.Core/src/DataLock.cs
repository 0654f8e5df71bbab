using System;
using System.Threading;

namespace RalneRo.Core
{
	/// <summary>
	/// The reader/writer lock over the news data. Each Acquire returns an IDisposable that
	/// releases what it took; a writer lock asked for by a thread that holds a reader lock
	/// upgrades it.
	/// </summary>
	public class DataLock
	{
		private readonly ReaderWriterLock Lock = new ReaderWriterLock();

		public IDisposable AcquireReaderLock()
		{
			return AcquireReaderLock(Timeout.Infinite);
		}

		/// <summary>
		/// Gives up after millisecondsTimeout without throwing; IsReaderLockHeld then tells
		/// whether the lock was taken.
		/// </summary>
		public IDisposable AcquireReaderLock(int millisecondsTimeout)
		{
			try
			{
				Lock.AcquireReaderLock(millisecondsTimeout);
			}
			catch (ApplicationException)
			{
				return new Releaser(null, false);
			}
			return new Releaser(Lock, false);
		}

		public IDisposable AcquireWriterLock()
		{
			if (Lock.IsReaderLockHeld && !Lock.IsWriterLockHeld)
				return new Releaser(Lock, Lock.UpgradeToWriterLock(Timeout.Infinite));
			Lock.AcquireWriterLock(Timeout.Infinite);
			return new Releaser(Lock, true);
		}

		public bool IsReaderLockHeld
		{
			get { return Lock.IsReaderLockHeld || Lock.IsWriterLockHeld; }
		}

		/// <summary>
		/// Releases every lock the calling thread holds.
		/// </summary>
		public void ReleaseLock()
		{
			Lock.ReleaseLock();
		}

		private class Releaser : IDisposable
		{
			private ReaderWriterLock Lock;
			private readonly bool fWriter;
			private LockCookie Cookie;
			private readonly bool fUpgraded;

			public Releaser(ReaderWriterLock rwlock, bool writer)
			{
				Lock = rwlock;
				fWriter = writer;
			}

			public Releaser(ReaderWriterLock rwlock, LockCookie cookie)
			{
				Lock = rwlock;
				Cookie = cookie;
				fUpgraded = true;
			}

			public void Dispose()
			{
				ReaderWriterLock rwlock = Lock;
				Lock = null;
				// ReleaseLock may already have freed what this took.
				if (rwlock == null || !(rwlock.IsReaderLockHeld || rwlock.IsWriterLockHeld))
					return;
				if (fUpgraded)
					rwlock.DowngradeFromWriterLock(ref Cookie);
				else if (fWriter)
					rwlock.ReleaseWriterLock();
				else
					rwlock.ReleaseReaderLock();
			}
		}
	}
}
