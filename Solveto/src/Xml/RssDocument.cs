/*
 * Wraps an RSS 2.0, RSS 1.0 (RDF) or Atom feed held in an XmlDocument and reads its channel and
 * item fields through XPath. Setting DocumentElement runs CheckVersion, which picks the feed kind
 * from the root's local name. CheckVersion also builds a namespace manager mapping the prefix rss
 * to the feed's namespace and stores that kind's XPath strings. The getters pass those strings to
 * SelectString, which returns the first non-empty trimmed match, or to SelectUrl, which also
 * filters that match through ValidateUrl.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Solveto.Web.Mail;

namespace Solveto.Xml
{
	public class RssDocument
	{
		public const string RssPrefix = "rss";
		public const string DublinCorePrefix = "dc";
		public const string ContentPrefix = "content";

		public RssDocument(XmlDocument doc)
		{
			XmlDocument = doc;
		}
		public RssDocument(XmlElement documentElement)
		{
			DocumentElement = documentElement;
		}

		private XmlElement root;
		public XmlElement DocumentElement
		{
			get {return root;}
			set
			{
				// Setting the same element again keeps the current state; any other value resets
				// the namespace data and reruns CheckVersion, which throws for an unsupported
				// root.
				if (root == value)
					return;
				root = value;
				NamespaceURI = null;
				NamespaceManager = null;
				CheckVersion();
			}
		}

		public XmlDocument XmlDocument
		{
			get
			{
				if (DocumentElement == null)
					return null;
				else return DocumentElement.OwnerDocument;
			}
			set
			{
				DocumentElement = value.DocumentElement;
			}
		}

		private string NamespaceURI;
		private bool IsAtom;
		private XmlNamespaceManager NamespaceManager;
		private XmlElement channel;
		private string ChannelTitleXPath;
		private string ChannelHtmlUrlXPath;
		private string ChannelDescriptionXPath;
		private string ChannelImageTitleXPath;
		private string ChannelImageLinkXPath;
		private string ChannelImageUrlXPath;
		private string ItemXPath;
		private string ItemTitleXPath;
		private string ItemDateIso8601XPath;
		private string ItemDateRfc822XPath;
		private string[] ItemUrlXPaths;
		private string ItemCreatorXPath;
		private string[] ItemSubjectXPaths;
		private string[] ItemDescriptionXPaths;

		private void CheckVersion()
		{
			XmlElement root = DocumentElement;
			switch (root.LocalName)
			{
				case "rss":
					NamespaceURI = root.NamespaceURI;
					IsAtom = false;
					break;
				case "RDF":
					if (root.NamespaceURI != "http://www.w3.org/1999/02/22-rdf-syntax-ns#")
						throw new ArgumentException(string.Format("<RDF> has incorrect namespace \"{0}\"", root.NamespaceURI));
					// capture alternative rss namespace
					NamespaceURI = "http://purl.org/rss/1.0/";
					if (root.ChildNodes.Count > 0)
					{
						XmlNode node = root.FirstChild;
						// Name includes any prefix, so only an unprefixed first child called
						// channel supplies the namespace; a whitespace or prefixed first node
						// leaves the RSS 1.0 default.
						if (node.Name.Equals("channel"))
							NamespaceURI = node.NamespaceURI;
					}
					IsAtom = false;
					break;
				case "feed":
					NamespaceURI = root.NamespaceURI;
					IsAtom = true;
					break;
				default:
					throw new NotSupportedException(string.Format("Unsupported root tag: <{0}>", root.Name));
			}
			XmlNamespaceManager mgr = new XmlNamespaceManager(XmlDocument.NameTable);
			// Binding rss to the feed's namespace lets one set of prefixed XPath strings match
			// elements in whatever namespace the root carries.
			mgr.AddNamespace(RssPrefix, NamespaceURI);
			if (IsAtom == false)
			{
				mgr.AddNamespace(DublinCorePrefix, "http://purl.org/dc/elements/1.1/");
				mgr.AddNamespace(ContentPrefix, "http://purl.org/rss/1.0/modules/content/");
			}
			NamespaceManager = mgr;
			ChannelTitleXPath = "rss:title";
			ChannelDescriptionXPath = "rss:description";
			ItemTitleXPath = "rss:title";
			if (IsAtom == false)
			{
				// The channel must be a direct child of the root.
				channel = (XmlElement)root.SelectSingleNode("rss:channel", mgr);
				if (channel == null)
					throw new ArgumentException("no <channel>");
				ChannelHtmlUrlXPath = "rss:link";
				ChannelImageTitleXPath = "rss:image/rss:title";
				ChannelImageLinkXPath = "rss:image/rss:link";
				ChannelImageUrlXPath = "rss:image/rss:url";
				// The descendant axis finds items both inside channel, as in RSS 2.0, and beside
				// it, as in RSS 1.0.
				ItemXPath = "//rss:item";
				ItemCreatorXPath = "dc:creator";
				ItemDateIso8601XPath = "dc:date";
				ItemDateRfc822XPath = "rss:pubDate";
				// Order is priority: a permalink guid (no isPermaLink, or 'true') beats link, and
				// any guid is the last resort.
				ItemUrlXPaths = new string[] {
					"rss:guid[not(@isPermaLink) or @isPermaLink='true']",
					"rss:link",
					"rss:guid",
				};
				ItemSubjectXPaths = new string[] {
					"dc:subject",
					"rss:category",
				};
				ItemDescriptionXPaths = new string[] {
					"rss:description",
					"dc:description",
					"content:encoded",
				};
			}
			else // IsAtom
			{
				// assume root node is <feed>
				channel = root;
				// Atom sets no image, RFC 822 date or subject paths here; SelectString skips a
				// null path and returns null for a null array, so those getters yield null.
				ChannelHtmlUrlXPath = "rss:link/@href";
				ItemXPath = "//rss:entry";
				ItemCreatorXPath = "rss:author/rss:name";
				ItemDateIso8601XPath = "rss:created";
				ItemUrlXPaths = new string[] {
					"rss:link/@href"
				};
				ItemDescriptionXPaths = new string[] {
					"rss:content"
				};
			}
		}

		public static bool IsRss(XmlElement root)
		{
			try
			{
				// Any exception from the constructor, such as an unsupported root or a missing
				// channel, counts as not RSS.
				new RssDocument(root);
				return true;
			}
			catch {}
			return false;
		}

		public static bool IsRssRootElementName(string name)
		{
			// The prefix is stripped and case is ignored, so "rdf:RDF" becomes "rdf" and returns
			// true.
			int index = name.IndexOf(':');
			if (index >= 0)
				name = name.Substring(index + 1);
			switch (name.ToLower())
			{
				case "rss":
				case "rdf":
				case "feed":
					return true;
				default:
					return false;
			}
		}

		public XmlElement ChannelElement
		{
			get {return channel;}
		}
		public string Title
		{
			get
			{
				return SelectString(ChannelElement, ChannelTitleXPath);
			}
		}

		public string HtmlUrl
		{
			get
			{
				return SelectUrl(ChannelElement, ChannelHtmlUrlXPath);
			}
		}

		public string Description
		{
			get
			{
				return SelectString(ChannelElement, ChannelDescriptionXPath);
			}
		}

		public string ImageTitle
		{
			get
			{
				return SelectString(ChannelElement, ChannelImageTitleXPath);
			}
		}
		public string ImageLink
		{
			get
			{
				return SelectUrl(ChannelElement, ChannelImageLinkXPath);
			}
		}
		public string ImageUrl
		{
			get
			{
				return SelectUrl(ChannelElement, ChannelImageUrlXPath);
			}
		}

		public bool HasItems
		{
			get {XmlNodeList nodes = ItemNodes; return nodes != null && nodes.Count > 0;}
		}

		public XmlNodeList ItemNodes
		{
			get
			{
				return DocumentElement.SelectNodes(ItemXPath, NamespaceManager);
			}
		}

		public string GetItemTitle(XmlNode item)
		{
			return SelectString(item, ItemTitleXPath);
		}

		public string GetItemLink(XmlNode item)
		{
			return SelectUrl(item, ItemUrlXPaths);
		}

		public string GetItemDescription(XmlNode item)
		{
			// Atom descriptions use InnerXml so that markup inside content is kept; the RSS paths
			// use InnerText.
			return SelectString(item, IsAtom, ItemDescriptionXPaths);
		}

		public DateTime GetItemDateTime(XmlNode item)
		{
			string dateTime = null;
			try
			{
				// The ISO 8601 path is tried first; the RFC 822 path is tried only when that
				// yields nothing, and with neither the result is DateTime.MinValue.
				if ((dateTime = this.SelectString(item, ItemDateIso8601XPath)) != null)
					return DateTimeIso8601.Parse(dateTime);
				if (ItemDateRfc822XPath != null)
					if ((dateTime = SelectString(item, ItemDateRfc822XPath)) != null)
						return DateTimeRfc822.Parse(dateTime);
			}
			catch (FormatException fe)
			{
				// A parse failure is rethrown with the raw text that failed, whichever format was
				// being tried.
				throw new FormatException("Incorrect DateTime format: " + dateTime, fe);
			}
			return DateTime.MinValue;
		}

		public string GetItemCreator(XmlNode item)
		{
			return SelectString(item, ItemCreatorXPath);
		}

		public string GetItemSubject(XmlNode item)
		{
			return SelectString(item, ItemSubjectXPaths);
		}

		public string SelectString(XmlNode node, params string[] xpaths)
		{
			return SelectString(node, false, xpaths);
		}

		public string SelectString(XmlNode node, bool fInnerXml, params string[] xpaths)
		{
			if (xpaths == null)
				return null;
			XmlNamespaceManager mgr = NamespaceManager;
			foreach (string xpath in xpaths)
			{
				if (xpath == null)
					continue;
				XmlNode n = node.SelectSingleNode(xpath, mgr);
				if (n == null) continue;
				string s = fInnerXml ? n.InnerXml : n.InnerText;
				// Whitespace-only text such as "  " counts as no match, so the next path is tried.
				if (s == null || s == "") continue;
				s = s.Trim();
				if (s == "") continue;
				// atom-specific decoding
				if (IsAtom && n.Attributes != null)
				{
					XmlAttribute attr = n.Attributes["mode"];
					if (attr != null)
					{
						switch (attr.Value)
						{
							// Escaped content is HTML-decoded, while base64 content is returned as
							// read, without decoding.
							case "escaped":
								s = System.Web.HttpUtility.HtmlDecode(s);
								break;
							case "base64":
								break;
						}
					}
				}
				return s;
			}
			return null;
		}
		public string SelectUrl(XmlNode node, params string[] xpaths)
		{
			// Validation runs on the single string SelectString chose, so a rejected first match
			// gives null without trying the later paths.
			return ValidateUrl(SelectString(node, xpaths));
		}
		public static string ValidateUrl(string url)
		{
			if (url == null)
				return null;
			url = url.Trim();
			if (url.Length == 0)
				return null;
			// A value without "://", such as the relative path /feed, is rejected before any Uri
			// parsing.
			int i = url.IndexOf(System.Uri.SchemeDelimiter);
			if (i < 0)
				return null;
			try
			{
				Uri uri = new Uri(url);
				string scheme = uri.Scheme;
				// Schemes are compared case-insensitively; any scheme other than http, https or
				// file gives null.
				if (string.Compare(scheme, Uri.UriSchemeHttp, true) != 0 &&
					string.Compare(scheme, Uri.UriSchemeHttps, true) != 0 &&
					string.Compare(scheme, Uri.UriSchemeFile, true) != 0 
					)
					return null;
				// AbsoluteUri returns the normalized form, with the scheme in lower case.
				return uri.AbsoluteUri;
			}
			catch
			{
				return null;
			}
		}

	}
}
