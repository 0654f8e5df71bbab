using System.Reflection;
using ObvaDex;

namespace RalneRo.Tests
{
	/// <summary>
	/// Joins the libraries to a main assembly once per test run, as the program's start does.
	/// </summary>
	static class TestApp
	{
		public static void Start()
		{
			lock (typeof(TestApp))
			{
				if (!Application2.HasMainAssembly)
				{
					Application2.SetMainAssembly(typeof(TestApp).Assembly);
					RalneRo.Core.ProductInfo.SetOemType(RalneRo.Core.OemType.None);
				}
			}
		}
	}
}
