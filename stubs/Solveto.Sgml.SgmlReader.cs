// Stand-in for SgmlReader, the open-source SGML/HTML reader that HtmlReader derives from, which
// no registry here serves. The HTML is parsed by HtmlAgilityPack and written out as well-formed
// XML, which an inner XmlReader then reads; the XmlReader members delegate to it. Character
// references in text and attribute values are read once as their characters, and the title as text.
using System;
using System.IO;
using System.Xml;

namespace Solveto.Sgml
{
	public class SgmlReader : XmlReader
	{
		/// <summary>The document type (HTML); names the DTD of the original reader.</summary>
		public string DocType;

		/// <summary>Names in upper case when true; false keeps them lower case.</summary>
		public bool ToUpper = true;

		/// <summary>The HTML to read.</summary>
		public TextReader InputStream;

		private XmlReader inner;
		private readonly NameTable nameTable = new NameTable();

		static SgmlReader()
		{
			// HtmlAgilityPack writes <title> as script-like CDATA in XML; the title is text.
			HtmlAgilityPack.HtmlNode.ElementsFlags.Remove("title");
		}

		private XmlReader Inner
		{
			get
			{
				if (inner == null)
				{
					HtmlAgilityPack.HtmlDocument html = new HtmlAgilityPack.HtmlDocument();
					html.OptionOutputAsXml = true;
					html.OptionOutputUpperCase = ToUpper;
					html.OptionDefaultStreamEncoding = System.Text.Encoding.UTF8;
					html.Load(InputStream);
					// Character references in text and attribute values read as the characters they
					// stand for, once.
					foreach (HtmlAgilityPack.HtmlNode node in html.DocumentNode.Descendants())
					{
						if (node.NodeType == HtmlAgilityPack.HtmlNodeType.Text && !HtmlAgilityPack.HtmlNode.IsCDataElement(node.ParentNode.Name))
							((HtmlAgilityPack.HtmlTextNode)node).Text = Decode(((HtmlAgilityPack.HtmlTextNode)node).Text);
						foreach (HtmlAgilityPack.HtmlAttribute attribute in node.Attributes)
							attribute.Value = Decode(attribute.Value);
					}
					StringWriter xml = new StringWriter();
					html.Save(xml);
					XmlReaderSettings settings = new XmlReaderSettings();
					settings.NameTable = nameTable;
					settings.DtdProcessing = DtdProcessing.Ignore;
					settings.XmlResolver = null;
					settings.CheckCharacters = false;
					inner = XmlReader.Create(new StringReader(xml.ToString()), settings);
				}
				return inner;
			}
		}

		/// <summary>
		/// Decodes the references in HTML text and escapes &amp;, &lt; and &gt; again: the XML
		/// writer keeps these three as they stand, so the XML reads back the decoded text.
		/// </summary>
		private static string Decode(string html)
		{
			if (html == null)
				return null;
			return HtmlAgilityPack.HtmlEntity.DeEntitize(html).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		public override void Close()
		{
			if (inner != null)
				inner.Close();
			if (InputStream != null)
				InputStream.Close();
		}

		public override int AttributeCount { get { return Inner.AttributeCount; } }
		public override string BaseURI { get { return Inner.BaseURI; } }
		public override int Depth { get { return Inner.Depth; } }
		public override bool EOF { get { return Inner.EOF; } }
		public override bool HasValue { get { return Inner.HasValue; } }
		public override bool IsEmptyElement { get { return Inner.IsEmptyElement; } }
		public override string LocalName { get { return Inner.LocalName; } }
		public override string Name { get { return Inner.Name; } }
		public override string NamespaceURI { get { return Inner.NamespaceURI; } }
		public override XmlNameTable NameTable { get { return nameTable; } }
		public override XmlNodeType NodeType { get { return Inner.NodeType; } }
		public override string Prefix { get { return Inner.Prefix; } }
		public override ReadState ReadState { get { return inner == null ? ReadState.Initial : inner.ReadState; } }
		public override string Value { get { return Inner.Value; } }
		public override string GetAttribute(int i) { return Inner.GetAttribute(i); }
		public override string GetAttribute(string name) { return Inner.GetAttribute(name); }
		public override string GetAttribute(string name, string namespaceURI) { return Inner.GetAttribute(name, namespaceURI); }
		public override string LookupNamespace(string prefix) { return Inner.LookupNamespace(prefix); }
		public override void MoveToAttribute(int i) { Inner.MoveToAttribute(i); }
		public override bool MoveToAttribute(string name) { return Inner.MoveToAttribute(name); }
		public override bool MoveToAttribute(string name, string ns) { return Inner.MoveToAttribute(name, ns); }
		public override bool MoveToElement() { return Inner.MoveToElement(); }
		public override bool MoveToFirstAttribute() { return Inner.MoveToFirstAttribute(); }
		public override bool MoveToNextAttribute() { return Inner.MoveToNextAttribute(); }
		public override bool Read() { return Inner.Read(); }
		public override bool ReadAttributeValue() { return Inner.ReadAttributeValue(); }
		public override void ResolveEntity() { Inner.ResolveEntity(); }
	}
}
