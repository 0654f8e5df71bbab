using System.Resources;

namespace ObvaDex
{
	/// <summary>
	/// The localized strings of this library (Resources.resx).
	/// </summary>
	internal class Resources
	{
		private static readonly ResourceManager Manager = new ResourceManager(typeof(Resources));

		public static string GetString(string name)
		{
			return Manager.GetString(name);
		}
	}
}
