using System.Text.RegularExpressions;

namespace Solveto.Xml
{
	/// <summary>
	/// Finds the charset of a &lt;meta&gt; element (group "charset").
	/// </summary>
	internal class RegexHtmlCharset : Regex
	{
		public RegexHtmlCharset()
			: base(@"<meta\s[^>]*charset\s*=\s*[""']?\s*(?<charset>[A-Za-z0-9_.:\-]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline)
		{
		}
	}

	/// <summary>
	/// Finds the head section of an HTML page (group "head"), up to its end or to what the text
	/// holds of it.
	/// </summary>
	internal class RegexHtmlHead : Regex
	{
		public RegexHtmlHead()
			: base(@"<head(\s[^>]*)?>(?<head>.*?)(</head\s*>|<body|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline)
		{
		}
	}
}
