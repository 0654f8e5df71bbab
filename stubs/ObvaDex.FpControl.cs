// Stand-in for the maker's Windows helper that resets the x87 floating-point control word after
// a native library has changed it. Managed code here runs with the runtime's own settings and
// no native code changes them, so there is nothing to reset.
namespace GlueW32
{
	public class FpControl
	{
		public static void Reset()
		{
		}
	}
}

namespace Glue
{
}
