/*
 * Byte-sized enumeration of three filter modes, where zero means no filter.
 */
namespace RalneRo.Core
{
	public enum FilterType : byte
	{
		NoFilter = 0,
		Filter = 1,
		Exclude = 2,
	}
}
