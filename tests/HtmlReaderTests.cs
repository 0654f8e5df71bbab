using System.IO;
using System.Text;
using System.Xml;
using Solveto.Xml;
using Xunit;

namespace RalneRo.Tests
{
	public class HtmlReaderTests
	{
		[Fact]
		public void LooseHtmlReadsAsXml()
		{
			// Text before <HTML>, unclosed P and empty IMG, BR and LINK tags are all accepted, and
			// element names come out in lower case.
			XmlDocument doc = HtmlReader.CreateXmlDocumentFromString("junk before <HTML><HEAD><LINK REL=StyleSheet HREF=a.css>"
				+ "<SCRIPT SRC=s.js></SCRIPT></HEAD><BODY><P>one<P>two<IMG SRC=i.png><BR><IFRAME SRC=f.html></IFRAME></BODY></HTML>");
			Assert.Equal("a.css", doc.SelectSingleNode(HtmlReader.StyleSheetHrefXPath).Value);
			Assert.Equal("i.png", doc.SelectSingleNode(HtmlReader.ImageSrcXPath).Value);
			Assert.Equal("f.html", doc.SelectSingleNode(HtmlReader.FrameSrcXPath).Value);
			Assert.Equal("s.js", doc.SelectSingleNode(HtmlReader.ScriptSrcXPath).Value);
			Assert.Equal("html", doc.DocumentElement.Name);
		}

		[Fact]
		public void TitleAndEntitiesReadAsTheirCharacters()
		{
			XmlDocument doc = HtmlReader.CreateXmlDocumentFromString("<html><head><title>Use &amp;lt; for &lt;</title>"
				+ "<link rel=alternate title=\"Atom &amp; caf&eacute; &#12354;\"></head><body><p>caf&eacute;&nbsp;&#x3042;<br>x &amp;amp;</body></html>");
			// Entities are decoded exactly once: &amp;lt; stays as the text "&lt;".
			Assert.Equal("Use &lt; for <", doc.SelectSingleNode("//title").InnerText);
			Assert.Equal("Atom & caf\u00e9 \u3042", doc.SelectSingleNode("//link/@title").Value);
			// &nbsp; becomes U+00A0 and BR adds no text.
			Assert.Equal("caf\u00e9\u00a0\u3042x &amp;", doc.SelectSingleNode("//p").InnerText);
		}

		[Fact]
		public void ShiftJisPageDecodesByMetaCharset()
		{
			string html = "<html><head><meta http-equiv='Content-Type' content='text/html; charset=Shift_JIS'></head><body><p>日本語</p></body></html>";
			// The bytes are Shift_JIS, so the text comes back only if the reader switches to the
			// charset named in the meta tag.
			MemoryStream stm = new MemoryStream(Encoding.GetEncoding("shift_jis").GetBytes(html));
			using (HtmlReader reader = new HtmlReader(stm, true))
				Assert.Equal("日本語", reader.CreateXmlDocument().SelectSingleNode("//p").InnerText);
		}
	}
}
