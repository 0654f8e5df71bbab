using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using mshtml;
using Solveto.Html;
using Xunit;

namespace RalneRo.Tests
{
	public class HtmlControlTests
	{
		/// <summary>
		/// The browser control raises its events only while this thread pumps messages. It gives up
		/// after 500 rounds of 5 ms sleeps, about 2.5 s plus event time. state supplies the failure
		/// message.
		/// </summary>
		internal static void Pump(Func<bool> done, Func<string> state = null)
		{
			for (int i = 0; i < 500 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(5);
			}
			Assert.True(done(), state == null ? null : state());
		}

		[Fact]
		public void NavigatesGoesBackAndClicks()
		{
			string page = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".htm");
			File.WriteAllText(page, "<html><head><title>Page</title></head><body><p>hello</p></body></html>");
			using (Form form = new Form())
			{
				HtmlControl html = new HtmlControl();
				TextBox address = new TextBox();
				html.AddressBarTextBox = address;
				form.Controls.Add(html);
				form.Controls.Add(address);
				List<string> events = new List<string>();
				html.BeforeNavigate += delegate(object s, HtmlBeforeNavigateEventArgs e) { events.Add("before " + e.Url); e.Cancel = e.Url.EndsWith("cancel"); };
				html.DocumentComplete += delegate(object s, HtmlNavigationEventArgs e) { events.Add("complete " + e.Url); };
				form.Show();

				string url = new Uri(page).AbsoluteUri;
				html.Navigate(url);
				Pump(() => events.Contains("complete " + url));
				Assert.Equal(url, html.LocationUrl);
				Assert.Equal(url, address.Text);
				Assert.Equal("Page", html.LocationName);
				Assert.Equal("hello", html.HtmlDocument.IHTMLDocument2.body.innerText);

				// BeforeNavigate cancels any URL ending in "cancel", so this navigation never
				// completes and the blank page follows.
				html.Navigate("about:cancel");
				html.NavigateToBlank();
				Pump(() => events.Contains("complete about:blank"));
				Assert.DoesNotContain("complete about:cancel", events);
				// GoBack is called only once the history allows it.
				Pump(() => html.CanGoBack);
				html.GoBack();
				Pump(() => events.Count > 0 && events[events.Count - 1] == "complete " + url && html.CanGoForward);
				Assert.Equal(url, html.LocationUrl);

				html.BodyInnerHtml = "<div NGId=7><input type=checkbox NGCmd=MarkRead><a href='http://127.0.0.1/x'>x</a></div>";
				// The new body is not parsed at once, so wait until the checkbox shows up.
				Pump(() => html.HtmlDocument != null && html.HtmlDocument.IHTMLDocument2.all.tags("input") is IHTMLElementCollection c && c.length == 1);
				IHTMLElement input = (IHTMLElement)((IHTMLElementCollection)html.HtmlDocument.IHTMLDocument2.all.tags("input")).item(null, 0);
				IHTMLElement clicked = null;
				html.ClickHtml += delegate(object s, HtmlEventArgs e) { clicked = e.srcElement; };
				input.click();
				Assert.Same(input, clicked);
				Assert.True(((IHTMLInputElement)input).@checked);
				// Custom attributes such as NGId survive on the parsed elements.
				Assert.Equal("7", input.parentElement.getAttribute("NGId", 2));
				Assert.Single(html.HtmlDocument.IHTMLDocument2.links);

				// Text written a character or an array at a time reaches the document.
				using (TextWriter writer = html.HtmlDocument.CreateTextWriter())
				{
					writer.Write("<html><body><p>a");
					writer.Write('b');
					writer.Write(new[] { 'c', 'd' });
					writer.Write("</p></body></html>");
				}
				Assert.Contains("abcd", html.HtmlDocument.IHTMLDocument2.body.innerText);

				// A cookie name set again for another path keeps its first value.
				html.HtmlDocument.Cookie = "a=1; b=2; a=3";
				Assert.Equal("1", html.HtmlDocument.Cookies["a"]);
			}
			// No browser instance is left once the form is disposed.
			Assert.Empty(InternetExplorer.GetInternetExplorers());
		}
	}
}
