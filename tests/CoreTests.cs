using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using RalneRo.Core;
using Xunit;

namespace RalneRo.Tests
{
	public class CoreTests
	{
		/// <summary>
		/// Each News writes under its own fresh temp folder named by a new GUID, so tests never
		/// share a data file or its backup.
		/// </summary>
		internal static News NewNews()
		{
			TestApp.Start();
			News news = new News();
			news.CurrentFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "News.xml");
			return news;
		}

		/// <summary>
		/// The row is filled before AddNewsRow puts it in the table; the date goes through
		/// News.FromLocalTime rather than being stored as local time.
		/// </summary>
		internal static NewsDataSet.NewsRow AddItem(News news, Channel channel, string title, string link)
		{
			NewsDataSet.NewsRow row = news.NewNewsRow(channel);
			row.title = title;
			row.link = link;
			row.date = News.FromLocalTime(DateTime.Now);
			news.AddNewsRow(row);
			return row;
		}

		[Fact]
		public void NewsSavesAndLoadsBack()
		{
			News news = NewNews();
			Channel folder = news.RootChannel.AddChild(ChannelType.Folder, "フォルダ");
			Channel source = folder.AddChild("ソース", new Uri("http://127.0.0.1/feed.xml"), true);
			AddItem(news, source, "記事1", "http://127.0.0.1/1");
			AddItem(news, source, "記事2", "http://127.0.0.1/2");
			// Saved twice so that an earlier file exists to be kept at BackupPath when the
			// assertion below runs.
			news.Save();
			news.Save();
			Assert.True(File.Exists(news.BackupPath));

			News loaded = NewNews();
			loaded.CurrentFile = news.CurrentFile;
			loaded.Load();
			Channel f = loaded.RootChannel.FindChild(ChannelType.Folder, "フォルダ");
			Channel s = f.ChildChannels.Single();
			Assert.Equal("http://127.0.0.1/feed.xml", s.Url);
			Assert.True(s.IsSubscribed);
			Assert.Equal(new[] { "記事1", "記事2" }, s.ChannelRow.GetNewsRows().Select(r => r.title).OrderBy(t => t));
			// Loading must not add a second error channel next to the one read from the file.
			Assert.Single(loaded.RootChannel.ChildChannels, c => c.ChannelType == ChannelType.Error);
			Channel added = f.AddChild(ChannelType.Folder, "new");
			// Ids handed out after a load continue above the loaded ones, so a new channel cannot
			// reuse one.
			Assert.True(added.Id > s.Id);

			// With the main file unreadable Load throws, yet the backup still holds both items.
			File.WriteAllText(news.CurrentFile, "<broken");
			Assert.ThrowsAny<Exception>(() => loaded.Load());
			loaded.Load(loaded.BackupPath);
			Assert.Equal(2, loaded.News.Count);
		}

		[Fact]
		public void CutOffFileLeavesNewData()
		{
			News news = NewNews();
			Channel source = news.RootChannel.AddChild("ソース", new Uri("http://127.0.0.1/cut.xml"), true);
			AddItem(news, source, "切れる前の記事", "http://127.0.0.1/cut");
			news.Save();
			string xml = File.ReadAllText(news.CurrentFile);
			// Cut 20 characters past the start of the title, which leaves the XML unterminated.
			File.WriteAllText(news.CurrentFile, xml.Substring(0, xml.IndexOf("切れる前の記事") + 20));

			News loaded = NewNews();
			loaded.CurrentFile = news.CurrentFile;
			Assert.ThrowsAny<Exception>(() => loaded.Load());
			// A failed load keeps nothing from the partial file: only the two standard channels
			// remain and the news table is empty.
			Assert.Equal(new[] { "ログ", "標準リスト" }, loaded.RootChannel.ChildChannels.Select(c => c.Name).OrderBy(n => n));
			Assert.Empty(loaded.News.Rows);
		}

		[Fact]
		public void SetFlagsSetsAndResets()
		{
			News news = NewNews();
			NewsDataSet.NewsRow row = AddItem(news, news.RootChannel, "t", null);
			row.Flags = 1;
			// Flags 1 becomes 6 here. The return value tells whether the column changed: setting
			// bit 2 that is already set gives false, and clearing 4 from 6 leaves 2.
			Assert.True(News.SetFlags(row, "Flags", 6, 1));
			Assert.Equal(6, row.Flags);
			Assert.False(News.SetFlags(row, "Flags", 2, true));
			Assert.True(News.SetFlags(row, "Flags", 4, false));
			Assert.Equal(2, row.Flags);
			Assert.True(News.SetFlags(row, "State", 1, 0));
			Assert.Equal(1, row.State);
		}

		[Fact]
		public void KeywordFilterSelectsMatchingTitles()
		{
			News news = NewNews();
			Channel source = news.RootChannel.AddChild(new Uri("http://127.0.0.1/a"), true);
			AddItem(news, source, "Mono の記事", null);
			AddItem(news, source, "Mono と Linux", null);
			AddItem(news, source, "その他", null);
			// Words match regardless of case and a leading minus excludes, so "Mono と Linux" drops
			// out.
			FilterCriteria fc = new FilterCriteria("mono -linux");
			Assert.Equal(new[] { "Mono の記事" }, news.News.Select(fc.Expression).Select(r => (string)r["title"]));

			Channel filter = news.RootChannel.AddChild(ChannelType.Filter, "mono");
			// Without the full feature set a filter channel is not applied: the view marks the
			// filter disabled and shows no rows.
			Assert.False(ProductInfo.IsFullFeature);
			NewsItemView view = new NewsItemView(news);
			view.ApplyFilter(filter);
			Assert.True(view.IsFilterDisabled);
			Assert.Equal(0, view.Count);
		}

		[Fact]
		public void MarkReadLaterAndSameUrl()
		{
			News news = NewNews();
			Channel a = news.RootChannel.AddChild(new Uri("http://127.0.0.1/a"), true);
			Channel b = news.RootChannel.AddChild(new Uri("http://127.0.0.1/b"), true);
			NewsDataSet.NewsRow r1 = AddItem(news, a, "1", "http://127.0.0.1/same");
			NewsDataSet.NewsRow r2 = AddItem(news, b, "2", "http://127.0.0.1/same");
			NewsDataSet.NewsRow r3 = AddItem(news, b, "3", "http://127.0.0.1/other");
			// Marking one row read also makes rows in other channels with the same link read,
			// while other links stay unread.
			NewsItem.MarkRead(r1, true);
			Assert.False(NewsItem.IsUnread(r2));
			Assert.True(NewsItem.IsUnread(r3));
			NewsItem.MarkLater(new[] { r1, r3 }, true);
			Assert.True(NewsItem.IsAllLater(new[] { r1, r3 }));
			Assert.False(NewsItem.IsAllLater(new[] { r1, r2 }));
			// An empty selection is never "all later".
			Assert.False(NewsItem.IsAllLater(new NewsDataSet.NewsRow[0]));

			// Reading on in a view of read items that are not for later.
			NewsItemView read = new NewsItemView(news);
			read.ItemViewState = NewsItemView.ItemViewStateValues.ReadAndNotLater;
			read.Sort = "title";
			// r3 is unread and marked later, and r2 is read only through r1's link, so the view
			// holds r2 alone with nothing after it.
			read.ApplyFilter(b);
			Assert.Equal(new[] { r2 }, read.Cast<DataRowView>().Select(v => v.Row));
			Assert.Null(read.GetNextNewsItem(r2));

			// The lookup goes by each row's current link, so the old URL finds nothing once the
			// link has changed.
			r3.link = "http://127.0.0.1/moved";
			ArrayList found = new ArrayList();
			news.FindNewsRowsByUrl(found, "http://127.0.0.1/other");
			Assert.Empty(found);
			// Deleted rows are skipped, and found was still empty, so r1 is the only hit.
			r2.Delete();
			news.FindNewsRowsByUrl(found, "http://127.0.0.1/same");
			Assert.Equal(new object[] { r1 }, found.ToArray());
		}

		[Fact]
		public void OpmlSyncDeletesGoneChildOnce()
		{
			News news = NewNews();
			Channel list = news.RootChannel.AddChild(new Uri("http://127.0.0.1/list.opml"), true);
			ChannelSynchronizer sync = new ChannelSynchronizer(list);
			sync.Add("A", "id-a", new Uri("http://127.0.0.1/a"), null, true);
			sync.Add("B", "id-b", new Uri("http://127.0.0.1/b"), null, true);
			sync.EndSynchronize();
			// AcceptChanges leaves the rows unchanged, so the second sync marks B deleted instead
			// of detaching a freshly added row.
			news.AcceptChanges();

			sync = new ChannelSynchronizer(list);
			sync.Add("A", "id-a", new Uri("http://127.0.0.1/a"), null, true);
			sync.EndSynchronize();
			Assert.Equal(new[] { "http://127.0.0.1/a" }, list.ChildChannels.Select(c => c.Url));
		}

		[Fact]
		public void FeedHtmlIsShownWithoutItsScripts()
		{
			News news = NewNews();
			Channel source = news.RootChannel.AddChild(new Uri("http://127.0.0.1/feed/"), true);
			source.ChannelRow.description = "<i>channel</i><script>alert(1)</script>";
			NewsDataSet.NewsRow row = AddItem(news, source, "t", null);
			row.description = "<p onclick='run()'>x <b>y</b></p><img src=a.png onerror=run()><a href=\"javascript:run()\">z</a><SCRIPT src=s.js>";
			StringWriter html = new StringWriter();
			NewsItem.WriteHtml(html, row);
			source.WriteHtml(html, true, false);
			// Event-handler attributes, script elements and the javascript: scheme are stripped
			// from item and channel HTML, while the rest of the markup stays.
			Assert.Contains("<p>x <b>y</b></p><img src=a.png><a href=\"run()\">z</a></div>", html.ToString());
			Assert.Contains("<i>channel</i></td>", html.ToString());
			Assert.DoesNotContain("script", html.ToString(), StringComparison.OrdinalIgnoreCase);

			// The same source entered again is found, with or without its trailing slash.
			Assert.Equal(new[] { source }, news.RootChannel.FindByNameOrUrl(null, "http://127.0.0.1/feed/", false));
			Assert.Equal(new[] { source }, news.RootChannel.FindByNameOrUrl(null, "http://127.0.0.1/feed", false));
		}

		[Fact]
		public void AddErrorGoesToLogFolder()
		{
			News news = NewNews();
			// The exception text is HTML-escaped into the description, and log rows arrive already
			// read unless IsLogAsUnread is set.
			news.AddError(null, "更新エラー", new InvalidOperationException("<boom>"));
			NewsDataSet.NewsRow row = news.ErrorChannel.ChannelRow.GetNewsRows().Single();
			Assert.Equal("更新エラー", row.title);
			Assert.Contains("&lt;boom&gt;", row.description);
			Assert.False(NewsItem.IsUnread(row));
			news.UserOptions.IsLogAsUnread = true;
			news.AddLog(null, "ログ");
			Assert.Equal(1, news.ErrorChannel.ChannelRow.GetNewsRows().Count(NewsItem.IsUnread));
		}
	}
}
