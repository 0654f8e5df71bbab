// Stand-in for the mshtml interop assembly of Internet Explorer's HTML document object model,
// which this machine lacks (no COM, no Internet Explorer). It declares the interfaces the
// project uses, with the members it calls, and HTMLDocument, a document built by HtmlAgilityPack
// that the code can query and change: body.innerHTML, all.tags(...), links, attributes,
// parentElement, the checked state of inputs. A click() on an element raises the document's
// onclick handler (the handler object's [DispId(0)] method) with window.event set, then follows
// the link the element is in through its browser. There is no layout: offset and scroll values
// are 0.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using HtmlAgilityPack;

namespace mshtml
{
	public struct tagPOINT
	{
		public int x;
		public int y;
	}

	public interface IHTMLElementCollection : IEnumerable
	{
		int length { get; }
		object item(object name, object index);
		object tags(object tagName);
	}

	public interface IHTMLStyle
	{
		string fontFamily { get; set; }
		string fontSize { get; set; }
		string backgroundColor { get; set; }
		string margin { get; set; }
	}

	public interface IHTMLElement
	{
		string tagName { get; }
		string className { get; set; }
		string innerHTML { get; set; }
		string innerText { get; }
		IHTMLElement parentElement { get; }
		IHTMLStyle style { get; }
		object getAttribute(string strAttributeName, int lFlags);
		int offsetLeft { get; }
		int offsetTop { get; }
		int offsetWidth { get; }
		int offsetHeight { get; }
		IHTMLElement offsetParent { get; }
		void scrollIntoView(object varargStart);
		void click();
	}

	public interface IHTMLElement2
	{
		int scrollTop { get; set; }
		int scrollLeft { get; set; }
	}

	public interface IHTMLAnchorElement
	{
		string target { get; set; }
	}

	public interface IHTMLLinkElement
	{
		string href { get; }
		string rel { get; }
	}

	public interface IHTMLBaseElement
	{
		string target { get; set; }
	}

	public interface IHTMLInputElement
	{
		bool @checked { get; set; }
	}

	public interface IHTMLEventObj
	{
		string type { get; }
		IHTMLElement srcElement { get; }
		int keyCode { get; }
		bool shiftKey { get; }
		object returnValue { get; set; }
	}

	public interface IHTMLLocation
	{
		string href { get; }
	}

	public interface IHTMLWindow2
	{
		string name { get; set; }
		IHTMLEventObj @event { get; }
		void scrollBy(int x, int y);
		object execScript(string code, string language);
	}

	public interface IHTMLDocument2
	{
		IHTMLElement body { get; }
		IHTMLElementCollection all { get; }
		IHTMLElementCollection links { get; }
		IHTMLElement activeElement { get; }
		IHTMLWindow2 parentWindow { get; }
		object location { get; }
		string title { get; set; }
		string cookie { get; set; }
		object onclick { get; set; }
		object onmousedown { get; set; }
		object onmouseover { get; set; }
		object onmouseout { get; set; }
		object onkeypress { get; set; }
		void write(params object[] psarray);
		void writeln(params object[] psarray);
		void close();
	}

	public interface IHTMLDocument3
	{
		IHTMLElement documentElement { get; }
	}

	/// <summary>
	/// An HTML document over an HtmlAgilityPack document.
	/// </summary>
	public class HTMLDocument : IHTMLDocument2, IHTMLDocument3, IHTMLWindow2, IHTMLLocation, Solveto.Html.IPersistStreamInit
	{
		private HtmlDocument doc;
		private readonly Hashtable elements = new Hashtable();
		private System.Text.StringBuilder written;
		private string url;
		private IHTMLEventObj currentEvent;
		/// <summary>The browser that shows this document; it follows clicked links.</summary>
		internal AxSHDocVw.AxWebBrowser Browser;

		public HTMLDocument() : this("about:blank", "<html><head></head><body></body></html>")
		{
		}

		public HTMLDocument(string url, string html)
		{
			this.url = url;
			Parse(html);
		}

		/// <summary>Raised when the document's content has been replaced or changed.</summary>
		public event EventHandler Changed;

		internal void OnChanged()
		{
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}

		private void Parse(string html)
		{
			doc = new HtmlDocument();
			doc.LoadHtml(html);
			HtmlNode root = doc.DocumentNode.SelectSingleNode("//html");
			if (root == null)
			{
				root = doc.CreateElement("html");
				foreach (HtmlNode child in new System.Collections.Generic.List<HtmlNode>(doc.DocumentNode.ChildNodes))
				{
					child.Remove();
					root.AppendChild(child);
				}
				doc.DocumentNode.AppendChild(root);
			}
			if (root.SelectSingleNode("body") == null && doc.DocumentNode.SelectSingleNode("//body") == null)
				root.AppendChild(doc.CreateElement("body"));
			elements.Clear();
			OnChanged();
		}

		internal HTMLElement Wrap(HtmlNode node)
		{
			if (node == null || node.NodeType != HtmlNodeType.Element)
				return null;
			HTMLElement e = (HTMLElement)elements[node];
			if (e == null)
				elements[node] = e = new HTMLElement(this, node);
			return e;
		}

		internal ElementCollection Collect(string xpath)
		{
			ArrayList list = new ArrayList();
			HtmlNodeCollection nodes = doc.DocumentNode.SelectNodes(xpath);
			if (nodes != null)
				foreach (HtmlNode node in nodes)
					list.Add(Wrap(node));
			return new ElementCollection(list);
		}

		/// <summary>Runs the handler object's default ([DispId(0)]) method.</summary>
		internal void Fire(object handler, IHTMLEventObj e)
		{
			if (handler == null)
				return;
			IHTMLEventObj saved = currentEvent;
			currentEvent = e;
			try
			{
				foreach (MethodInfo method in handler.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					DispIdAttribute id = (DispIdAttribute)Attribute.GetCustomAttribute(method, typeof(DispIdAttribute));
					if (id != null && id.Value == 0 && method.GetParameters().Length == 0)
					{
						method.Invoke(handler, null);
						break;
					}
				}
			}
			catch (TargetInvocationException ex)
			{
				throw ex.InnerException;
			}
			finally
			{
				currentEvent = saved;
			}
		}

		// IHTMLDocument2
		public IHTMLElement body { get { return Wrap(doc.DocumentNode.SelectSingleNode("//body")); } }
		public IHTMLElementCollection all { get { return Collect("//*"); } }
		public IHTMLElementCollection links { get { return Collect("//a[@href]|//area[@href]"); } }
		/// <summary>
		/// Always the body in this stub, unlike Internet Explorer, which gives the element that has
		/// the focus.
		/// </summary>
		public IHTMLElement activeElement { get { return body; } }
		public IHTMLWindow2 parentWindow { get { return this; } }
		public object location { get { return this; } }
		public string cookie { get; set; }
		public object onclick { get; set; }
		public object onmousedown { get; set; }
		public object onmouseover { get; set; }
		public object onmouseout { get; set; }
		public object onkeypress { get; set; }

		public string title
		{
			get
			{
				HtmlNode node = doc.DocumentNode.SelectSingleNode("//title");
				return node == null ? "" : HtmlEntity.DeEntitize(node.InnerText).Trim();
			}
			set
			{
				HtmlNode node = doc.DocumentNode.SelectSingleNode("//title");
				if (node != null)
					node.InnerHtml = HtmlDocument.HtmlEncode(value);
			}
		}

		public void write(params object[] psarray)
		{
			if (written == null)
				written = new System.Text.StringBuilder();
			foreach (object o in psarray)
				written.Append(o);
		}

		public void writeln(params object[] psarray)
		{
			write(psarray);
			written.Append("\r\n");
		}

		public void close()
		{
			if (written == null)
				return;
			string html = written.ToString();
			written = null;
			Parse(html);
		}

		// IHTMLDocument3
		public IHTMLElement documentElement { get { return Wrap(doc.DocumentNode.SelectSingleNode("//html")); } }

		// IHTMLWindow2
		public string name { get; set; }
		public IHTMLEventObj @event { get { return currentEvent; } }
		/// <summary>
		/// Does nothing in this stub, unlike Internet Explorer, which scrolls the window by the
		/// given amounts.
		/// </summary>
		public void scrollBy(int x, int y) { }
		/// <summary>
		/// Runs no script and returns null in this stub, unlike Internet Explorer, which runs the
		/// code in the named script language.
		/// </summary>
		public object execScript(string code, string language) { return null; }

		// IHTMLLocation
		public string href { get { return url; } }

		// IPersistStreamInit: loads the HTML of a stream handed over by StreamMarshaler
		void Solveto.Html.IPersistStreamInit.GetClassID(ref Guid pClassID) { }
		int Solveto.Html.IPersistStreamInit.IsDirty() { return 1; }
		void Solveto.Html.IPersistStreamInit.Load(IntPtr pstm)
		{
			Stream stm = (Stream)NorneRio.StreamMarshaler.GetInstance(null).MarshalNativeToManaged(pstm);
			Parse(new StreamReader(stm).ReadToEnd());
		}
		/// <summary>
		/// Throws in this stub, unlike Internet Explorer's document, which writes its HTML into the
		/// stream.
		/// </summary>
		void Solveto.Html.IPersistStreamInit.Save(UCOMIStream pstm, int fClearDirty) { throw new NotSupportedException(); }
		void Solveto.Html.IPersistStreamInit.GetSizeMax(long pcbSize) { }
		void Solveto.Html.IPersistStreamInit.InitNew() { Parse("<html><head></head><body></body></html>"); }

		/// <summary>
		/// Follows a link as a click does: to its href made absolute against the page's address,
		/// in the anchor's target or else the page's base target.
		/// </summary>
		internal void FollowLink(HtmlNode anchor)
		{
			HtmlNode b = doc.DocumentNode.SelectSingleNode("//base[@target]");
			string target = anchor.GetAttributeValue("target", b == null ? null : b.GetAttributeValue("target", null));
			Uri page, href;
			if (Browser != null && Uri.TryCreate(url, UriKind.Absolute, out page)
				&& Uri.TryCreate(page, HtmlEntity.DeEntitize(anchor.GetAttributeValue("href", "")), out href))
				Browser.FollowLink(href.AbsoluteUri, target);
		}

		/// <summary>The text a reader sees: the title and the body's text.</summary>
		public string Text
		{
			get
			{
				HtmlNode b = doc.DocumentNode.SelectSingleNode("//body");
				string text = b == null ? "" : HtmlEntity.DeEntitize(b.InnerText);
				return (title + "\r\n\r\n" + System.Text.RegularExpressions.Regex.Replace(text, @"[ \t\r\n]+", " ")).Trim();
			}
		}
	}

	public class ElementCollection : IHTMLElementCollection
	{
		private readonly ArrayList list;

		internal ElementCollection(ArrayList list)
		{
			this.list = list;
		}

		public int length { get { return list.Count; } }

		/// <summary>
		/// Finds an element only by an integer position, in index or else in name; a string name or
		/// id gives null in this stub, unlike Internet Explorer, which looks the element up by its
		/// id or name.
		/// </summary>
		public object item(object name, object index)
		{
			if (index is int && (int)index >= 0 && (int)index < list.Count)
				return list[(int)index];
			if (name is int && (int)name >= 0 && (int)name < list.Count)
				return list[(int)name];
			return null;
		}

		public object tags(object tagName)
		{
			ArrayList found = new ArrayList();
			foreach (HTMLElement e in list)
				if (string.Compare(e.tagName, Convert.ToString(tagName), true) == 0)
					found.Add(e);
			return new ElementCollection(found);
		}

		public IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}
	}

	/// <summary>
	/// An element of an HTMLDocument; it answers every element interface the code casts to.
	/// </summary>
	public class HTMLElement : IHTMLElement, IHTMLElement2, IHTMLAnchorElement, IHTMLLinkElement, IHTMLBaseElement, IHTMLInputElement, IHTMLStyle
	{
		private readonly HTMLDocument document;
		private readonly HtmlNode node;

		internal HTMLElement(HTMLDocument document, HtmlNode node)
		{
			this.document = document;
			this.node = node;
		}

		private string Attribute(string name)
		{
			HtmlAttribute a = node.Attributes[name.ToLower()];
			return a == null ? null : HtmlEntity.DeEntitize(a.Value);
		}

		private void SetAttribute(string name, string value)
		{
			if (value == null || value.Length == 0)
				node.Attributes.Remove(name.ToLower());
			else
				node.SetAttributeValue(name.ToLower(), value);
		}

		public string tagName { get { return node.Name.ToUpper(); } }
		public string className { get { return Attribute("class"); } set { SetAttribute("class", value); } }
		public string innerText { get { return HtmlEntity.DeEntitize(node.InnerText); } }
		public IHTMLElement parentElement { get { return document.Wrap(node.ParentNode); } }
		public IHTMLStyle style { get { return this; } }

		public string innerHTML
		{
			get { return node.InnerHtml; }
			set
			{
				node.InnerHtml = value != null ? value : "";
				document.OnChanged();
			}
		}

		/// <summary>
		/// lFlags is ignored in this stub, and the value is always the attribute's text or null,
		/// unlike Internet Explorer, where the flags can change how the attribute is matched and
		/// what is returned.
		/// </summary>
		public object getAttribute(string strAttributeName, int lFlags) { return Attribute(strAttributeName); }

		/// <summary>
		/// Every offset value is 0 and offsetParent is null in this stub, unlike Internet Explorer,
		/// which gives the element's laid-out position and size in pixels.
		/// </summary>
		public int offsetLeft { get { return 0; } }
		public int offsetTop { get { return 0; } }
		public int offsetWidth { get { return 0; } }
		public int offsetHeight { get { return 0; } }
		public IHTMLElement offsetParent { get { return null; } }
		/// <summary>
		/// Does nothing in this stub, unlike Internet Explorer, which scrolls the element into
		/// view.
		/// </summary>
		public void scrollIntoView(object varargStart) { }
		/// <summary>
		/// Scroll positions always read 0 and setting them changes nothing in this stub, unlike
		/// Internet Explorer, which reads and moves the element's scroll position.
		/// </summary>
		public int scrollTop { get { return 0; } set { } }
		public int scrollLeft { get { return 0; } set { } }

		/// <summary>
		/// Clicks the element as a user would: a checkbox changes its state, then the document's
		/// onclick handler runs with window.event.srcElement set to this element, and unless it
		/// returned false, a link that is or holds the element is followed.
		/// </summary>
		public void click()
		{
			if (tagName == "INPUT" && string.Compare(Attribute("type"), "checkbox", true) == 0)
				@checked = !@checked;
			EventObj e = new EventObj("click", this, 0, false);
			document.Fire(document.onclick, e);
			if (false.Equals(e.returnValue))
				return;
			for (HtmlNode a = node; a != null; a = a.ParentNode)
				if (a.Name == "a" && a.Attributes["href"] != null)
				{
					document.FollowLink(a);
					return;
				}
		}

		// IHTMLAnchorElement, IHTMLLinkElement, IHTMLBaseElement
		public string href { get { return Attribute("href"); } }
		public string rel { get { return Attribute("rel"); } }
		public string target { get { return Attribute("target"); } set { SetAttribute("target", value); } }

		// IHTMLInputElement
		public bool @checked
		{
			get { return Attribute("checked") != null; }
			set { SetAttribute("checked", value ? "checked" : null); }
		}

		// IHTMLStyle: kept in the style attribute
		private string Style(string name)
		{
			foreach (string part in (Attribute("style") ?? "").Split(';'))
			{
				int i = part.IndexOf(':');
				if (i > 0 && part.Substring(0, i).Trim() == name)
					return part.Substring(i + 1).Trim();
			}
			return "";
		}

		private void SetStyle(string name, string value)
		{
			ArrayList parts = new ArrayList();
			foreach (string part in (Attribute("style") ?? "").Split(';'))
				if (part.Trim().Length > 0 && !part.Trim().StartsWith(name + ":"))
					parts.Add(part.Trim());
			if (value != null && value.Length > 0)
				parts.Add(name + ":" + value);
			SetAttribute("style", string.Join(";", (string[])parts.ToArray(typeof(string))));
		}

		public string fontFamily { get { return Style("font-family"); } set { SetStyle("font-family", value); } }
		public string fontSize { get { return Style("font-size"); } set { SetStyle("font-size", value); } }
		public string backgroundColor { get { return Style("background-color"); } set { SetStyle("background-color", value); } }
		public string margin { get { return Style("margin"); } set { SetStyle("margin", value); } }
	}

	public class EventObj : IHTMLEventObj
	{
		public EventObj(string type, IHTMLElement srcElement, int keyCode, bool shiftKey)
		{
			this.type = type;
			this.srcElement = srcElement;
			this.keyCode = keyCode;
			this.shiftKey = shiftKey;
		}

		public string type { get; private set; }
		public IHTMLElement srcElement { get; private set; }
		public int keyCode { get; private set; }
		public bool shiftKey { get; private set; }
		public object returnValue { get; set; }
	}
}
