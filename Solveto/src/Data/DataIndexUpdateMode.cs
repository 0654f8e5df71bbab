namespace Solveto.Data
{
	/// <summary>
	/// How a DataHashIndex follows its table. Manual is 0: the UpdateMode setter returns early on
	/// an unchanged value, so the default must be the one that subscribes to nothing.
	/// </summary>
	public enum DataIndexUpdateMode
	{
		Manual,
		Auto,
		AutoAddRemove,
	}
}
