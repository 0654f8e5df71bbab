using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Solveto.Xml;

namespace Solveto.Net
{
	/// <summary>
	/// Loads one URL (http:, https: or file:) with the framework's WebRequest, as XML or, for an
	/// HTML page, as the feeds that the page links to.
	/// </summary>
	public class WebLoader : IDisposable
	{
		public readonly Uri Uri;
		/// <summary>The request; the caller may add headers before the response is read.</summary>
		public readonly WebRequest Request;
		private WebResponse response;
		private byte[] content;

		public WebLoader(Uri uri)
		{
			Uri = uri;
			Request = WebRequest.Create(uri);
		}

		public void Dispose()
		{
			if (response != null)
			{
				response.Close();
				response = null;
			}
		}

		/// <summary>
		/// Sets the User-Agent of an HTTP request; null or empty leaves it unset.
		/// </summary>
		public void SetUserAgentIfValid(string userAgent)
		{
			HttpWebRequest http = Request as HttpWebRequest;
			if (http != null && userAgent != null && userAgent.Length > 0)
				http.UserAgent = userAgent;
		}

		/// <summary>
		/// The response, read once. An HTTP error, 304 Not Modified included, throws the
		/// WebException whose Response holds the status.
		/// </summary>
		public WebResponse GetResponse()
		{
			if (response == null)
				response = Request.GetResponse();
			return response;
		}

		private byte[] Content
		{
			get
			{
				if (content == null)
				{
					MemoryStream buffer = new MemoryStream();
					using (Stream stm = GetResponse().GetResponseStream())
						stm.CopyTo(buffer);
					content = buffer.ToArray();
				}
				return content;
			}
		}

		private ContentType ContentType
		{
			get
			{
				string text = GetResponse().ContentType;
				return text != null && text.Length > 0 ? new ContentType(text) : null;
			}
		}

		/// <summary>
		/// The encoding the response's charset names; null when it names none or one unknown.
		/// </summary>
		private Encoding ResponseEncoding
		{
			get
			{
				ContentType type = ContentType;
				try
				{
					return type != null ? type.Encoding : null;
				}
				catch (ArgumentException)
				{
					return null;
				}
			}
		}

		/// <summary>
		/// The response as XML, in the charset of the response when it names one, else in the
		/// encoding the document declares.
		/// </summary>
		public XmlDocument GetXmlDocument()
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			Encoding encoding = ResponseEncoding;
			if (encoding != null)
				doc.Load(new StreamReader(new MemoryStream(Content), encoding));
			else
				doc.Load(new MemoryStream(Content));
			return doc;
		}

		/// <summary>
		/// Whether the response is an HTML page, by its content type, or by its start when the
		/// type says nothing (a file).
		/// </summary>
		private bool IsHtml
		{
			get
			{
				ContentType type = ContentType;
				if (type != null && type.IsHtml)
					return true;
				if (type != null && (type.IsXml || type.SubType != null && type.SubType.EndsWith("xml")))
					return false;
				string start = Encoding.ASCII.GetString(Content, 0, Math.Min(Content.Length, 256)).TrimStart().ToLower();
				return start.StartsWith("<html") || start.StartsWith("<!doctype html");
			}
		}

		/// <summary>
		/// When the URL is an HTML page, returns its feeds (its &lt;link rel="alternate"&gt;
		/// elements of an RSS, Atom or RDF type) as an &lt;opml&gt; element whose outlines carry
		/// the feeds' addresses in xmlUrl; null when the URL is not an HTML page. Throws
		/// FileNotFoundException when the page links to no feed.
		/// </summary>
		public XmlNode RssAutoDiscovery()
		{
			if (!IsHtml)
				return null;
			Encoding encoding = ResponseEncoding;
			if (encoding == null)
				encoding = HtmlReader.GetHtmlEncoding(Content, Encoding.UTF8);
			XmlDocument html;
			using (HtmlReader reader = new HtmlReader(new StringReader(encoding.GetString(Content))))
				html = reader.CreateXmlDocument();

			Uri baseUri = GetResponse().ResponseUri;
			XmlAttribute baseHref = (XmlAttribute)html.SelectSingleNode("//base/@href");
			if (baseHref != null)
				Uri.TryCreate(baseUri, baseHref.Value, out baseUri);

			XmlDocument opml = new XmlDocument();
			opml.LoadXml("<opml version='1.0'><head/><body/></opml>");
			XmlNode body = opml.DocumentElement.SelectSingleNode("body");
			foreach (XmlElement link in html.SelectNodes("//link[@href]"))
			{
				string rel = " " + link.GetAttribute("rel").ToLower() + " ";
				string linkType = link.GetAttribute("type").ToLower().Trim();
				if (rel.IndexOf(" alternate ") < 0)
					continue;
				if (linkType != "application/rss+xml" && linkType != "application/atom+xml" && linkType != "application/rdf+xml")
					continue;
				Uri feed;
				if (!Uri.TryCreate(baseUri, link.GetAttribute("href").Trim(), out feed))
					continue;
				XmlElement outline = opml.CreateElement("outline");
				string title = link.GetAttribute("title");
				if (title.Length > 0)
					outline.SetAttribute("text", title);
				outline.SetAttribute("xmlUrl", feed.AbsoluteUri);
				body.AppendChild(outline);
			}
			if (!body.HasChildNodes)
				throw new FileNotFoundException("No feed is linked from the page", Uri.AbsoluteUri);
			return opml.DocumentElement;
		}
	}
}
