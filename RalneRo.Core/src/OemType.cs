namespace RalneRo.Core
{
	/// <summary>
	/// OEM の種類。
	/// </summary>
	public enum OemType
	{
		/// <summary>
		/// None is the default value and selects the standard edition.
		/// </summary>
		None,
		Elbelia,
	}
}
