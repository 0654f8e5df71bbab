/*
 * Hands out one shared ICorThreadPool, created once by casting a new CorRuntimeHost.
 */
namespace Solveto.Win32
{
	public class CLRThreadPool
	{
		private static ICorThreadPool thePool=(ICorThreadPool)new CorRuntimeHost();

		public static ICorThreadPool Controller {
			get {
				return thePool;
			}
		}
	}
}
