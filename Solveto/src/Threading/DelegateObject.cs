using System;

namespace Solveto.Threading {
	
	/// <summary>
	/// Holds a delegate with its arguments so it can be queued and invoked later.
	/// </summary>
	public class DelegateObject {
		
		private Delegate Method;
		private object[] Arguments;
		
		public DelegateObject(Delegate job, params object[] args) {
			Method   = job;
			Arguments = args;
		}
		
		public void Invoke() {
			Method.DynamicInvoke(Arguments);
		}
		
		public void BeginInvoke() {
			BeginInvoke(Method, Arguments);
		}
		
		static DynamicInvokeShimProc dynamicInvokeShim = new DynamicInvokeShimProc(DynamicInvokeShim);
		
		static AsyncCallback dynamicInvokeDone = new AsyncCallback(DynamicInvokeDone);
		
		private delegate void DynamicInvokeShimProc(Delegate d, object[] args);
		
		/// <summary>
		/// Runs the delegate on a thread-pool thread through an async delegate call.
		/// </summary>
		public static void BeginInvoke(Delegate d, params object[] args) {
			dynamicInvokeShim.BeginInvoke(d, args, dynamicInvokeDone, null);
		}
		
		private static void DynamicInvokeShim(Delegate d, object[] args) {
			d.DynamicInvoke(args);
		}
		
		private static void DynamicInvokeDone(IAsyncResult ar) {
			// EndInvoke completes the async call and rethrows any exception the job raised, on the
			// pool thread, where it would end the process; it is traced instead.
			try {
				dynamicInvokeShim.EndInvoke(ar);
			}
			catch (Exception err) {
				System.Diagnostics.Trace.WriteLine(err.ToString(), "DelegateObject");
			}
		}
		
	}
	
}
