/*
 * Runs queued delegate jobs on a fixed number of worker thread slots. Enqueue adds a job under the
 * queue lock and starts at most one new thread, in the first free slot. Workers take jobs until
 * the queue is empty, then free their slot and end. Each dequeue attempt pulses the queue lock so
 * that waiting callers recheck the count. Job exceptions go to the ThreadException event and the
 * worker carries on.
 */
using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Solveto.Threading {
	
	public class ThreadQueue {
		
		private Thread[]       Threads;
		private Queue          Queue = new Queue();
		
		private string         NameFormat;
		
		public  bool                 IsBackground    = false;
		public  ApartmentState       ApartmentState  = ApartmentState.STA;
		public  ThreadPriority       ThreadPriority  = ThreadPriority.Normal;
		
		private int _maxQueueCount = 0;
		
		public ThreadQueue(int threadCount): this(threadCount, "#{0}") {}
		
		public ThreadQueue(int threadCount, string nameFormat) {
			NameFormat = nameFormat;
			Threads = new Thread[threadCount];
		}
		
		// enqueue
		
		public void Enqueue(Delegate job, params object[] args) {
			Enqueue(new DelegateObject(job, args));
		}
		
		public void Enqueue(DelegateObject job) {
			// With MaxQueueCount 3, Enqueue blocks while 3 or more jobs are waiting in the queue.
			if (MaxQueueCount > 0) {
				WaitQueueCount(MaxQueueCount);
			}
			
			lock(Queue.SyncRoot) {
				Queue.Enqueue(job);
				StartThreads();
			}
		}
		
		// threads control
		
		private void StartThreads()
		{
			lock(Queue.SyncRoot) {
				lock(Threads) for(int i = 0; i < Threads.Length; i++) {
					if (Threads[i] == null) {
						Thread thr = CreateThread(new ThreadStart(ThreadMain), i);
						Threads[i] = thr;
						thr.Start();
						break;
					}
				}
			}
		}
		
		private void RemoveThread(Thread t)
		{
			lock(Threads) for(int i = 0; i < Threads.Length; i++) {
				if (Threads[i] == t) {
					Threads[i] = null;
					break;
				}
			}
		}
		
		/// <summary>
		/// These settings are read only here, so changing IsBackground, ApartmentState or
		/// ThreadPriority affects only threads created afterwards. Names come from NameFormat with
		/// the slot index, "#0" by default.
		/// </summary>
		protected virtual Thread CreateThread(ThreadStart start, int index)
		{
			Thread thr = new Thread(start);
			thr.ApartmentState = ApartmentState;
			thr.Priority = ThreadPriority;
			thr.IsBackground = IsBackground;
			
			if (NameFormat != null) {
				thr.Name = string.Format(NameFormat, index);
			}
			
			return thr;
		}
		
		// thread entry point
		
		private void ThreadMain()
		{
			while(true) {
				DelegateObject job;
				// The slot is freed while the queue lock is held, and StartThreads takes the same
				// lock. A job enqueued after the queue was found empty therefore always sees the
				// slot free and gets a new thread.
				lock(Queue.SyncRoot) {
					
					Monitor.PulseAll(Queue.SyncRoot);
					
					try {
						job = (DelegateObject)Queue.Dequeue();
					}
					catch (InvalidOperationException) {
						// queue is empty
						RemoveThread(Thread.CurrentThread);
						break;
					}
				}
				try {
					job.Invoke();
				}
				catch (Exception err) {
					OnThreadException(err);
				}
			}
		}
		
		protected virtual void OnThreadException(Exception err)
		{
			if (ThreadExceptionEvent != null) {
				ThreadExceptionEvent(this, new ThreadExceptionEventArgs(err));
			}
		}
		
		private ThreadExceptionEventHandler ThreadExceptionEvent;
		
		public event ThreadExceptionEventHandler ThreadException {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				ThreadExceptionEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				ThreadExceptionEvent -= value;
			}
		}
		
		// maximum count of queue
		
		public int MaxQueueCount {
			get {
				return _maxQueueCount;
			}
			
			set {
				_maxQueueCount = value;
			}
		}
		
		public void WaitQueueEmpty() {
			WaitQueueCount(1);
		}
		
		/// <summary>
		/// Waits until fewer than count jobs are queued. WaitQueueEmpty passes 1, so it returns
		/// once the queue is empty even while jobs are still running. Each waker passes the pulse
		/// on so other waiters recheck too.
		/// </summary>
		public void WaitQueueCount(int count) {
			if (count <= 0) throw new ArgumentOutOfRangeException("count");
			
			lock(Queue.SyncRoot) {
				while(Queue.Count >= count) {
					Monitor.Wait(Queue.SyncRoot);
					Monitor.PulseAll(Queue.SyncRoot);
				}
			}
		}
		
		[Conditional("DEBUG")]
		private void DebugWrite(string text) {
		}
		
	}
	
}
