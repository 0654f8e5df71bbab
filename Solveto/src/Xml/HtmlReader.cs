/*
 * Reads HTML as XML through SgmlReader and loads it into an XmlDocument, an XPathDocument or a
 * navigator. Text input is read whole and cut to begin at the first "<HTML" found, case ignored.
 * Stream input first has its encoding sniffed from a charset declaration in its leading bytes. The
 * XPath constants pick stylesheet, image, frame and script references out of a loaded document.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using Solveto.Sgml;

namespace Solveto.Xml
{
	public class HtmlReader : SgmlReader, IXPathNavigable
	{
		/// <summary>
		/// translate lowers the rel value, since XPath 1.0 has no lower-case function, so
		/// rel="StyleSheet" also matches.
		/// </summary>
		public const string StyleSheetHrefXPath = "//link[translate(@rel, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='stylesheet']/@href";
		public const string ImageSrcXPath = "//img/@src";
		public const string FrameSrcXPath = "//*[local-name()='frame' or local-name()='iframe']/@src";
		public const string ScriptSrcXPath = "//script/@src";

		public HtmlReader()
		{
			DocType = "HTML";
			ToUpper = false;
		}
		public HtmlReader(TextReader reader) : this(reader, false) {}
		private HtmlReader(TextReader reader, bool noskip) : this()
		{
			// FromHtmlString passes true because it has already trimmed the string, which spares a
			// second read and copy.
			if (noskip == false)
			{
				string s = reader.ReadToEnd();
				s = SkipToHtmlTag(s);
				reader = new StringReader(s);
			}
			InputStream = reader;
		}
		/// <summary>
		/// Only an owned stream is kept, so that Close closes it; otherwise the caller keeps
		/// ownership.
		/// </summary>
		public HtmlReader(Stream stm, bool ownStream) : this(CreateTextReader(stm)) {if (ownStream == true) Stream = stm;}
		public HtmlReader(string path) : this(new FileStream(path, FileMode.Open, FileAccess.Read), true) {}

		public static HtmlReader FromHtmlString(string html)
		{
			html = SkipToHtmlTag(html);
			return new HtmlReader(new StringReader(html), true);
		}

		private Stream Stream;
		public override void Close()
		{
			base.Close();
			if (Stream != null)
			{
				Stream.Close();
				Stream = null;
			}
		}

		/// <summary>
		/// Each of these builders reads the reader forward to its end, so one reader serves only
		/// one of them.
		/// </summary>
		public XmlDocument CreateXmlDocument()
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, Load fetches no external DTDs or entities.
			doc.XmlResolver = null;
			doc.Load(this);
			return doc;
		}

		public XPathDocument CreateXPathDocument()
		{
			return new XPathDocument(this);
		}

		public XPathNavigator CreateNavigator()
		{
			return new XPathDocument(this).CreateNavigator();
		}

		public static XmlDocument CreateXmlDocumentFromString(string html)
		{
			HtmlReader r = FromHtmlString(html);
			XmlDocument doc = r.CreateXmlDocument();
			// The document already holds the parsed content, so the reader can be closed before
			// returning.
			r.Close();
			return doc;
		}

		public static XPathDocument CreateXPathDocumentFromString(string html)
		{
			HtmlReader r = FromHtmlString(html);
			XPathDocument doc = r.CreateXPathDocument();
			r.Close();
			return doc;
		}

		public static XPathNavigator CreateNavigatorFromString(string html)
		{
			HtmlReader r = FromHtmlString(html);
			XPathNavigator nav = r.CreateNavigator();
			r.Close();
			return nav;
		}

		private static Regex RegexSkipTo = new Regex("<HTML", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		private static string SkipToHtmlTag(string html)
		{
			Match match = RegexSkipTo.Match(html);
			if (match.Success)
			{
				// Text before the tag, such as a doctype, is dropped; with no match the string
				// stays whole.
				html = html.Substring(match.Index);
			}
			return html;
		}

		private static TextReader CreateTextReader(Stream stm)
		{
			if (stm == null)
			{
				throw new ArgumentNullException("Stream");
			}
			Encoding encoding = Encoding.Default;
			// Only a seekable stream is sniffed, because its position must be restored before the
			// StreamReader starts; other streams use Encoding.Default.
			if (stm.CanSeek == true)
			{
				long position = stm.Position;
				byte[] buffer = new byte[128];
				// Read may fill fewer than 128 bytes and the rest stay zero; a charset is found
				// only within these bytes.
				stm.Read(buffer, 0, buffer.Length);
				encoding = GetHtmlEncoding(buffer, encoding);
				stm.Position = position;
			}
			return new StreamReader(stm, encoding);
		}
		internal static Encoding GetHtmlEncoding(byte[] buffer)
		{
			return GetHtmlEncoding(buffer, null);
		}
		internal static Encoding GetHtmlEncoding(byte[] buffer, Encoding encoding)
		{
			string encName = GetHtmlEncodingName(buffer);
			if (encName != null)
			{
				// An unknown charset name is ignored and the given fallback is kept.
				try {encoding = Encoding.GetEncoding(encName);}
				catch (Exception) {}
			}
			return encoding;
		}
		private static string GetHtmlEncodingName(byte[] buffer)
		{
			string text = Encoding.ASCII.GetString(buffer);
			string head = GetHtmlHeadSection(text);
			// Without a head section, the whole sniffed text is searched instead.
			if (head == null || head.Length == 0)
			{
				head = text;
			}
			Match m = reCharset.Match(head);
			Group g = m.Groups["charset"];
			if (g.Success == false)
			{
				return null;
			}
			return g.Value;
		}
		private static Regex reCharset = new RegexHtmlCharset();
		private static Regex reHead = new RegexHtmlHead();
		private static string GetHtmlHeadSection(string text)
		{
			Match m = reHead.Match(text);
			Group g = m.Groups["head"];
			if (g.Success == false)
			{
				return "";
			}
			return g.Value;
		}
	}
}
