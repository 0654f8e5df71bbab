/*
 * Declares the public class RssFormat, which has no members.
 */
namespace Solveto.Xml
{
	public class RssFormat
	{
	}
}
