using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using RalneRo.Core;
using Solveto.Net;
using Xunit;

namespace RalneRo.Tests
{
	public class NetTests
	{
		const string Rss = "<rss version='2.0'><channel><title>Feed</title><link>http://127.0.0.1/</link>"
			+ "<item><title>One</title><link>http://127.0.0.1/1</link><pubDate>Tue, 10 Jun 2003 04:00:00 GMT</pubDate></item>"
			+ "<item><title>Two</title><link>http://127.0.0.1/2</link></item></channel></rss>";

		/// <summary>
		/// Completion is detected as one more "更新を完了しました" log row than before the start.
		/// whileUpdating runs right after BeginUpdate. The wait gives up after 300 polls of 50 ms,
		/// about 15 s.
		/// </summary>
		internal static void UpdateAndWait(News news, Channel channel, Action whileUpdating = null)
		{
			int done = news.ErrorChannel.ChannelRow.GetNewsRows().Count(r => r.title.StartsWith("更新を完了しました"));
			channel.BeginUpdate(false);
			whileUpdating?.Invoke();
			for (int i = 0; i < 300; i++)
			{
				Thread.Sleep(50);
				if (news.ErrorChannel.ChannelRow.GetNewsRows().Count(r => r.title.StartsWith("更新を完了しました")) > done)
					return;
			}
			throw new TimeoutException();
		}

		[Fact]
		public void SubscribedChannelFetchesFeedAndKeepsItemsOn304()
		{
			using (TestHttpServer server = new TestHttpServer())
			{
				server.Put("/feed.xml", "application/rss+xml; charset=utf-8", Rss);
				News news = CoreTests.NewNews();
				Channel channel = news.RootChannel.AddChild(new Uri(server.Prefix + "feed.xml"), true);
				UpdateAndWait(news, channel);
				Assert.Equal(new[] { "One", "Two" }, channel.ChannelRow.GetNewsRows().Select(r => r.title).OrderBy(t => t));
				Assert.Equal("Feed", channel.Name);
				Assert.DoesNotContain(news.ErrorChannel.ChannelRow.GetNewsRows(), r => r.subject == "エラー");

				// The second fetch sends If-None-Match and If-Modified-Since, the answer is 304,
				// and both items stay.
				UpdateAndWait(news, channel);
				WebHeaderCollectionAssert(server);
				Assert.Equal(2, channel.ChannelRow.GetNewsRows().Length);
				Assert.DoesNotContain(news.ErrorChannel.ChannelRow.GetNewsRows(), r => r.subject == "エラー");
			}
		}

		static void WebHeaderCollectionAssert(TestHttpServer server)
		{
			System.Collections.Specialized.NameValueCollection last = server.Requests.Last();
			// The expected ETag is the quoted UTF-8 byte count of the feed, as the test server
			// sends it.
			Assert.Equal("\"" + System.Text.Encoding.UTF8.GetByteCount(Rss) + "\"", last["If-None-Match"]);
			Assert.NotNull(last["If-Modified-Since"]);
		}

		[Fact]
		public void OpmlSourceImportsAndSyncsItsChannels()
		{
			using (TestHttpServer server = new TestHttpServer())
			{
				server.Put("/feed.xml", "text/xml", Rss);
				server.Put("/list.opml", "text/xml", "<opml version='1.0'><head><title>List</title></head><body>"
					+ "<outline text='Feed' xmlUrl='" + server.Prefix + "feed.xml'/><outline text='Gone' xmlUrl='" + server.Prefix + "gone.xml'/>"
					+ "<outline text='Folder'><outline text='Inner' xmlUrl='" + server.Prefix + "feed.xml?inner'/></outline></body></opml>");
				News news = CoreTests.NewNews();
				Channel list = news.RootChannel.AddChild(new Uri(server.Prefix + "list.opml"), true);
				UpdateAndWait(news, list);
				// Outlines become child channels named by their text. One without xmlUrl becomes a
				// Folder holding its nested outlines.
				Assert.Equal(new[] { "Feed", "Folder", "Gone" }, list.ChildChannels.Select(c => c.Name).OrderBy(n => n));
				Assert.Equal("Inner", list.FindChild(ChannelType.Folder, "Folder").ChildChannels.Single().Name);

				server.Put("/list.opml", "text/xml", "<opml version='1.0'><head><title>List</title></head><body>"
					+ "<outline text='Feed' xmlUrl='" + server.Prefix + "feed.xml'/></body></opml>");
				UpdateAndWait(news, list);
				// The next sync drops every child the list no longer names, folders included.
				Assert.Equal(new[] { "Feed" }, list.ChildChannels.Select(c => c.Name));
			}
		}

		[Fact]
		public void ChannelDroppedByItsListDuringItsOwnUpdateIsNotWrittenAgain()
		{
			using (TestHttpServer server = new TestHttpServer())
			{
				server.Put("/feed.xml", "text/xml", Rss);
				News news = CoreTests.NewNews();
				Channel list = news.RootChannel.AddChild("List", new Uri(server.Prefix + "list.opml"), true);
				ChannelSynchronizer sync = new ChannelSynchronizer(list);
				Channel feed = sync.Add("Feed", "feed", new Uri(server.Prefix + "feed.xml"), null, true);
				sync.Add("Kept", "kept", new Uri(server.Prefix + "kept.xml"), null, false);
				sync.EndSynchronize();
				UpdateAndWait(news, feed);
				int errors = news.ErrorChannel.ChannelRow.GetNewsRows().Count(r => r.subject == "エラー");
				// The next update's answer (304) waits at the server while the list drops the feed.
				server.HeldPath = "/feed.xml";
				UpdateAndWait(news, feed, () =>
				{
					// Wait until the feed is actually fetching, so the list drops it mid-update.
					while (feed.ChannelRow.UpdateState != (int)Channel.State.Updating)
						Thread.Sleep(10);
					sync = new ChannelSynchronizer(list);
					sync.Add("Kept", "kept", new Uri(server.Prefix + "kept.xml"), null, false);
					sync.EndSynchronize();
					// The held answer goes out only after the feed is gone.
					server.Release.Set();
				});
				Assert.Equal(new[] { "Kept" }, list.ChildChannels.Select(c => c.Name));
				// In ADO.NET, reading a column of a row removed from its table throws
				// RowNotInTableException, so the finished update did not put the row back.
				Assert.Throws<System.Data.RowNotInTableException>(() => feed.ChannelRow.ChannelType);
				// The late answer logs no error either.
				Assert.Equal(errors, news.ErrorChannel.ChannelRow.GetNewsRows().Count(r => r.subject == "エラー"));
			}
		}

		/// <summary>
		/// 300 items per feed, each titled with the kind letter plus its index: kind 'b' and i = 5
		/// give "b5".
		/// </summary>
		static string Items(string item, char kind, string dateFormat)
		{
			StringBuilder items = new StringBuilder();
			for (int i = 1; i <= 300; i++)
				items.AppendFormat(item, kind + i.ToString(), ItemDate(kind, i).ToString(dateFormat, CultureInfo.InvariantCulture));
			return items.ToString();
		}

		/// <summary>
		/// The year tells the feeds apart: 2000 plus the index in "abg", then i hours, so ('g', 3)
		/// is 2002-01-01 03:00.
		/// </summary>
		static DateTime ItemDate(char kind, int i)
		{
			return new DateTime(2000 + "abg".IndexOf(kind), 1, 1).AddHours(i);
		}

		[Fact]
		public void UpdateAllKeepsEachItemWithItsFeed()
		{
			using (TestHttpServer server = new TestHttpServer())
			{
				// "r" is the RFC 1123 form that RSS 2.0 uses for pubDate; the other feeds use ISO
				// 8601 with Z.
				server.Put("/rss2.xml", "text/xml", "<rss version='2.0'><channel><title>R2</title>"
					+ Items("<item><title>{0}</title><link>http://127.0.0.1/{0}</link><pubDate>{1}</pubDate></item>", 'a', "r") + "</channel></rss>");
				server.Put("/rss1.xml", "text/xml", "<rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#' xmlns='http://purl.org/rss/1.0/' xmlns:dc='http://purl.org/dc/elements/1.1/'><channel><title>R1</title></channel>"
					+ Items("<item><title>{0}</title><link>http://127.0.0.1/{0}</link><dc:date>{1}</dc:date></item>", 'b', "yyyy-MM-dd'T'HH:mm:ss'Z'") + "</rdf:RDF>");
				server.Put("/atom.xml", "text/xml", "<feed version='0.3' xmlns='http://purl.org/atom/ns#'><title>A03</title>"
					+ Items("<entry><title>{0}</title><link href='http://127.0.0.1/{0}'/><created>{1}</created><author><name>Ann</name></author></entry>", 'g', "yyyy-MM-dd'T'HH:mm:ss'Z'") + "</feed>");
				// The rows are built on the updater's threads at once; a race shows in some rounds.
				for (int round = 0; round < 20; round++)
				{
					News news = CoreTests.NewNews();
					Channel folder = news.RootChannel.AddChild(ChannelType.Folder, "フィード");
					foreach (string feed in new[] { "rss2.xml", "rss1.xml", "atom.xml" })
						folder.AddChild(new Uri(server.Prefix + feed), true);
					UpdateAndWait(news, folder);
					// Log rows are excluded; three feeds of 300 items make 900.
					NewsDataSet.NewsRow[] items = news.News.Rows.Cast<NewsDataSet.NewsRow>().Where(r => r.ChannelId != news.ErrorChannel.Id).ToArray();
					Assert.Equal(900, items.Length);
					foreach (NewsDataSet.NewsRow row in items)
					{
						// Each title's letter names the feed it must belong to, and its number
						// fixes its link and date, so any row built from another feed's data fails
						// here.
						Assert.Equal("R2 R1 A03".Split()["abg".IndexOf(row.title[0])], news.FindChannel(row.ChannelId).Name);
						Assert.Equal("http://127.0.0.1/" + row.title, row.link);
						Assert.Equal(ItemDate(row.title[0], int.Parse(row.title.Substring(1))), row.date);
					}
				}
			}
		}

		[Fact]
		public void RssAutoDiscoveryFindsFeedLinks()
		{
			using (TestHttpServer server = new TestHttpServer())
			{
				server.Put("/page.html", "text/html", "<HTML><HEAD><TITLE>p</TITLE><LINK REL=alternate TYPE=application/rss+xml HREF=/feed.xml title=Feed>"
					+ "<link rel=stylesheet href=a.css></HEAD><BODY><p>text<br></BODY></HTML>");
				server.Put("/none.html", "text/html", "<html><body><p>no feed</body></html>");
				server.Put("/feed.xml", "text/xml", Rss);
				using (WebLoader loader = new WebLoader(new Uri(server.Prefix + "page.html")))
				{
					XmlNode opml = loader.RssAutoDiscovery();
					// The relative HREF is resolved against the page URL.
					Assert.Equal(new[] { server.Prefix + "feed.xml" }, opml.SelectNodes("//outline/@xmlUrl").Cast<XmlNode>().Select(n => n.Value));
				}
				// A page without a feed link throws FileNotFoundException.
				using (WebLoader loader = new WebLoader(new Uri(server.Prefix + "none.html")))
					Assert.Throws<FileNotFoundException>(() => loader.RssAutoDiscovery());
				using (WebLoader loader = new WebLoader(new Uri(server.Prefix + "feed.xml")))
				{
					// A feed itself gives null and stays readable as its own XML document.
					Assert.Null(loader.RssAutoDiscovery());
					Assert.Equal("rss", loader.GetXmlDocument().DocumentElement.Name);
				}
			}
		}

		[Fact]
		public void UrlCacheEntriesRecordsFailures()
		{
			using (TestHttpServer server = new TestHttpServer())
			{
				server.Put("/page.html", "text/html", "<html>cached</html>");
				UrlCacheEntries cache = new UrlCacheEntries();
				cache.Cache(server.Prefix + "page.html");
				cache.Cache(server.Prefix + "missing.html");
				Hashtable entries = new Hashtable();
				// Each entry pairs a URL with its failure: null when cached, the exception
				// otherwise.
				foreach (DictionaryEntry e in cache)
					entries[e.Key] = e.Value;
				Assert.Equal(2, cache.Count);
				Assert.Null(entries[server.Prefix + "page.html"]);
				Assert.IsAssignableFrom<Exception>(entries[server.Prefix + "missing.html"]);
				// The cache file holds the fetched body.
				Assert.Equal("<html>cached</html>", File.ReadAllText(UrlCacheEntries.GetCachePath(server.Prefix + "page.html")));
			}
		}
	}
}
