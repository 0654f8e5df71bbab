/*
 * Drives the running program's main window through its menus, commands and controls, then checks
 * the data and views that result. The CommandContext is built lazily on the first read of Ctx, and
 * every test shares it and its News data, so channels, items and options one test leaves behind
 * are still there for the next. Some tests set options such as IsListView back at their end for
 * that reason. Idle and HtmlControlTests.Pump run the message loop so the form and the HTML
 * preview catch up before each assert. ExitLastOrderer keeps the quitting test for the end.
 */
using System;
using System.Collections.Generic;
using CommandType = RalneRo.Windows.CommandType;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using mshtml;
using RalneRo.Core;
using RalneRo.Windows;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace RalneRo.Tests
{
	/// <summary>
	/// The program as it starts: one CommandContext with its MainForm per test run (a second
	/// one would be a second instance).
	/// </summary>
	[TestCaseOrderer("RalneRo.Tests.ExitLastOrderer", "RalneRo.Tests")]
	public class WindowsTests
	{
		/// <summary>
		/// Null until Ctx is first read and never reset, so all tests in the run share one context.
		/// </summary>
		static CommandContext _ctx;

		static CommandContext Ctx
		{
			get
			{
				// There is no lock here; the check relies on the assembly running its tests one at
				// a time.
				if (_ctx == null)
				{
					TestApp.Start();
					// The program starts with a data file: new data and an OPML list with two channels.
					News data = new News();
					// A subscribe-type list with two channels, A and B;
					// SyncRemovingTheSelectedChannelFallsBackToTheRoot later points the list at a
					// test server and depends on B being present so that the update can remove it.
					ChannelSynchronizer sync = new ChannelSynchronizer(data.RootChannel.AddChild("リスト", new Uri("http://127.0.0.1/list.opml"), true));
					sync.Add("A", "a", new Uri("http://127.0.0.1/a.xml"), null, false);
					sync.Add("B", "b", new Uri("http://127.0.0.1/b.xml"), null, false);
					sync.EndSynchronize();
					data.Save();
					_ctx = new CommandContext();
					_ctx.MainForm.Show();
					// Waits until the preview has rendered its content. The second delegate joins
					// the view's address, the selected channel, the handle state and the form's
					// visibility into one string, which Pump is given along with the condition.
					HtmlControlTests.Pump(() => { Idle(); return _ctx.NewsContentView.IsRenderedContent; },
						() => _ctx.NewsContentView.LocationUrl + "|" + _ctx.SelectedChannel + "|" + _ctx.NewsContentView.IsHandleCreated + "|" + _ctx.MainForm.Visible);
				}
				return _ctx;
			}
		}

		static MainForm Form { get { return Ctx.NewsMainForm; } }

		/// <summary>
		/// Each call makes a new channel with a unique Guid URL, so repeated calls never collide.
		/// Item i is dated i*3 days back and given the subject 'c' - i. For titles a, b, c the
		/// dates are now, 3 days ago and 6 days ago, and the subjects are c, b, a. Only the first
		/// item falls within one day, and sorting by subject reverses the title order. The channel
		/// is then selected and Idle lets the views show it.
		/// </summary>
		static Channel AddSourceWithItems(params string[] titles)
		{
			News news = Ctx.News;
			Channel source = news.RootChannel.AddChild("テスト", new Uri("http://127.0.0.1/" + Guid.NewGuid()), true);
			for (int i = 0; i < titles.Length; i++)
			{
				NewsDataSet.NewsRow row = CoreTests.AddItem(news, source, titles[i], "http://127.0.0.1/" + Guid.NewGuid());
				row.date = News.FromLocalTime(DateTime.Now.AddDays(-i * 3));
				row.subject = ((char)('c' - i)).ToString();
			}
			Ctx.SelectedChannel = source;
			Idle();
			return source;
		}

		static void Idle()
		{
			// Twenty DoEvents passes drain queued messages. Raising Idle then runs the
			// application's idle handlers, and the last DoEvents handles whatever those handlers
			// posted.
			for (int i = 0; i < 20; i++)
				Application.DoEvents();
			Application.RaiseIdle(EventArgs.Empty);
			Application.DoEvents();
		}

		/// <summary>
		/// Searches only the second level of the menu bar, in menu order, and returns the first
		/// item whose text matches. If nothing matches it throws KeyNotFoundException carrying the
		/// text.
		/// </summary>
		static MenuItem Menu(string text)
		{
			foreach (MenuItem top in Form.Menu.MenuItems)
				foreach (MenuItem item in top.MenuItems)
					if (item.Text == text)
						return item;
			throw new KeyNotFoundException(text);
		}

		static TreeView Tree
		{
			// Takes the first control named ChannelPanel anywhere under the form and the one
			// TreeView directly inside it. Single throws if that panel holds no TreeView or more
			// than one.
			get { return Form.Controls.Find("ChannelPanel", true)[0].Controls.OfType<TreeView>().Single(); }
		}

		static ListView List
		{
			get { return (ListView)Form.ViewPanel.Controls.Find("ListView", true)[0]; }
		}

		/// <summary>
		/// Waits for the view's rendered page and returns the element that find picks in it.
		/// </summary>
		static IHTMLElement RenderedElement(Func<IHTMLDocument2, IHTMLElement> find)
		{
			// Pump retries this delegate. Each pass runs Idle, skips the pass while the content is
			// not rendered or the document is missing, and otherwise runs find. The wait ends on
			// the first non-null element.
			NewsContentView view = Form.ViewPanel.Preview;
			IHTMLElement found = null;
			HtmlControlTests.Pump(() =>
			{
				Idle();
				if (!view.IsRenderedContent || view.HtmlDocument == null)
					return false;
				found = find(view.HtmlDocument.IHTMLDocument2);
				return found != null;
			}, () => view.LocationUrl + " " + Ctx.SelectedChannel.Name + " " + view.BodyInnerHtml);
			return found;
		}

		[Fact]
		public void StartShowsMainWindowWithMenusTreeAndLog()
		{
			Assert.True(Form.Visible);
			Assert.Equal(new[] { "ファイル(&F)", "編集(&E)", "表示(&V)", "ツール(&T)", "ヘルプ(&H)" }, Form.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
			Assert.Equal("オフライン作業(&W)", Menu("オフライン作業(&W)").Text);
			Assert.StartsWith("rssnews://Channel/", Form.ViewPanel.Preview.LocationUrl);
			TreeView tree = Tree;
			// The log node sits among the children of the tree's first root node.
			Assert.Contains("ログ", tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
		}

		[Fact]
		public void SecondStartActivatesTheFirst()
		{
			Form.Hide();
			// A second start, made while the window is hidden, is expected to show the existing
			// window again; Pump waits until it is visible.
			CommandContext.Run();
			HtmlControlTests.Pump(() => Form.Visible);
		}

		[Fact]
		public void FolderAddRenameMoveCopyDelete()
		{
			Channel root = Ctx.News.RootChannel;
			Ctx.SelectedChannel = root;
			// AddFolder selects the new folder and opens its label for editing. The edit box is
			// the visible TextBox among the tree's child controls, and EndEdit(false) commits its
			// text.
			Ctx.Execute(CommandType.AddFolder);
			Idle();
			Channel folder = Ctx.SelectedChannel;
			Assert.Equal("新しいフォルダ", folder.Name);
			TreeView tree = Tree;
			TreeNode node = tree.SelectedNode;
			Assert.True(node.IsEditing);
			TextBox edit = tree.Controls.OfType<TextBox>().Single(t => t.Visible);
			edit.Text = "名前変更";
			node.EndEdit(false);
			Assert.Equal("名前変更", folder.Name);

			Channel other = root.AddChild(ChannelType.Folder, "移動先");
			// CopyTo leaves the folder where it is and puts one copy in other. MoveTo then adds
			// the original, so other holds two children: the copy and the moved folder.
			folder.CopyTo(other);
			Assert.Equal("名前変更", other.ChildChannels.Single().Name);
			folder.MoveTo(other);
			Assert.Equal(2, other.ChildChannels.Length);

			Ctx.SelectedChannel = folder;
			tree.Focus();
			Idle();
			// Delete is set to act on the selected channel, not on list items; removing the moved
			// folder leaves only the copy.
			Ctx.FocusOnChannel = true;
			Ctx.Execute(CommandType.Delete);
			Assert.Single(other.ChildChannels);
		}

		[Fact]
		public void ExportWritesFolderStructure()
		{
			Channel folder = Ctx.News.RootChannel.AddChild(ChannelType.Folder, "書き出し");
			folder.AddChild("ソース", new Uri("http://127.0.0.1/export.xml"), true);
			folder.AddChild(ChannelType.Filter, "キーワード");
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.LoadXml(folder.GetExportString(true));
			Assert.Equal("http://127.0.0.1/export.xml", doc.SelectSingleNode("//outline[@text='ソース']/@xmlUrl").Value);
			// local-name() matches a type attribute whatever its namespace, as long as its value
			// is filter.
			Assert.NotNull(doc.SelectSingleNode("//outline[@text='キーワード']/@*[local-name()='type' and .='filter']"));
		}

		[Fact]
		public void KeywordFilterAddedAndGatedByLicence()
		{
			Ctx.SelectedChannel = Ctx.News.RootChannel;
			Ctx.Execute(CommandType.AddFilter);
			Idle();
			Assert.True(Ctx.SelectedChannel.IsFilter);
			Assert.True(Ctx.NewsItemView.IsFilterDisabled);
			Assert.Equal(0, Ctx.NewsItemView.Count);
		}

		[Fact]
		public void ViewFiltersByStateAndDateAndSorts()
		{
			News news = Ctx.News;
			// With the list view on, rows[0] is read and rows[1] is kept for later. Unread-only
			// shows 2 items, later-only shows 1, and within one day shows 1, only the item dated
			// now.
			news.UserOptions.IsListView = true;
			Channel source = AddSourceWithItems("a", "b", "c");
			NewsDataSet.NewsRow[] rows = source.ChannelRow.GetNewsRows();
			NewsItem.MarkRead(rows[0], true);
			NewsItem.MarkLater(rows[1], true);
			Menu("未読のみを表示(&U)").PerformClick();
			Assert.Equal(2, Ctx.NewsItemView.Count);
			Menu("後で読むのみを表示(&L)").PerformClick();
			Assert.Equal(1, Ctx.NewsItemView.Count);
			Menu("すべて表示(&A)").PerformClick();
			Menu("1 日以内のみを表示(&1)").PerformClick();
			Assert.Equal(1, Ctx.NewsItemView.Count);
			Menu("すべての日付を表示(&0)").PerformClick();
			Menu("件名順に表示(&T)").PerformClick();
			Idle();
			Assert.Equal(new[] { "a", "b", "c" }, List.Items.Cast<ListViewItem>().Select(i => i.Text));
			Menu("分類順に表示(&S)").PerformClick();
			Idle();
			Assert.Equal(new[] { "c", "b", "a" }, List.Items.Cast<ListViewItem>().Select(i => i.Text));
			// Date order is restored because the shared view keeps its sort for the tests that
			// follow.
			Menu("日付順に表示(&D)").PerformClick();
		}

		[Fact]
		public void MarkCommandsAndDeleteFromList()
		{
			Ctx.News.UserOptions.IsListView = true;
			Channel source = AddSourceWithItems("x", "y");
			Idle();
			ListView list = List;
			Assert.Equal(2, list.Items.Count);
			list.Focus();
			list.Items[0].Selected = true;
			// Each ListViewItem's Tag holds its NewsRow, and selecting the item makes that row the
			// context's only selected row.
			NewsDataSet.NewsRow row = (NewsDataSet.NewsRow)list.Items[0].Tag;
			Assert.Equal(new[] { row }, Ctx.SelectedNewsRows);
			Ctx.Execute(CommandType.MarkRead);
			Assert.False(NewsItem.IsUnread(row));
			Ctx.Execute(CommandType.MarkUnread);
			Assert.True(NewsItem.IsUnread(row));
			Ctx.Execute(CommandType.MarkLater);
			Assert.True(NewsItem.IsLater(row));
			// A second MarkLater toggles the mark back off.
			Ctx.Execute(CommandType.MarkLater);
			Assert.False(NewsItem.IsLater(row));
			// The selected row, unread after MarkUnread, stays unread while the other row is
			// marked read.
			Ctx.Execute(CommandType.MarkReadUnselected);
			Assert.True(NewsItem.IsUnread(row));
			Assert.False(NewsItem.IsUnread((NewsDataSet.NewsRow)list.Items[1].Tag));
			Assert.True(Ctx.FocusOnList);
			Ctx.Execute(CommandType.Delete);
			Idle();
			Assert.Single(source.ChannelRow.GetNewsRows());
			Assert.Single(list.Items.Cast<ListViewItem>());
		}

		[Fact]
		public void WebViewCheckboxMarksRead()
		{
			Ctx.News.UserOptions.IsListView = true;
			Channel source = AddSourceWithItems("web");
			Ctx.Execute(CommandType.WebView);
			Idle();
			Assert.True(Form.ViewPanel.IsWebView);
			// getAttribute with flag 2 asks for the value as a string, so the cast and comparison
			// work on text.
			IHTMLElement box = RenderedElement(doc => ((IHTMLElementCollection)doc.all.tags("input")).Cast<IHTMLElement>()
				.FirstOrDefault(e => (string)e.getAttribute("NGCmd", 2) == "MarkRead"));
			NewsDataSet.NewsRow row = source.ChannelRow.GetNewsRows().Single();
			Assert.True(NewsItem.IsUnread(row));
			// The click is handled synchronously, so the read state has already changed when the
			// next line checks it.
			box.click();
			Assert.False(NewsItem.IsUnread(row));

			// The web view chosen while the window is hidden is the one it shows again.
			Ctx.News.UserOptions.IsListView = true;
			Form.Hide();
			Ctx.News.UserOptions.IsListView = false;
			Form.Show();
			Assert.True(Form.ViewPanel.IsWebView);
			Assert.False(List.Visible);
			Ctx.News.UserOptions.IsListView = true;
		}

		[Fact]
		public void PreviewTitleLinkOpensTheArticle()
		{
			using (TestHttpServer server = new TestHttpServer())
			{
				server.Put("/article.html", "text/html; charset=utf-8", "<html><head><title>記事のページ</title></head><body><p>本文</p></body></html>");
				Ctx.News.UserOptions.IsListView = true;
				Channel source = AddSourceWithItems("preview", "new window");
				NewsContentView view = Form.ViewPanel.Preview;
				// The link gets a query of False or True from bool's ToString, so the two rows
				// have different links. The server matches on AbsolutePath only, so it serves the
				// same page for both. Each row is set back to unread before the click, so the
				// final assert shows that the click marked it read.
				foreach (bool external in new bool[] { false, true })
				{
					// 常に新しいブラウザのウィンドウを開く
					Ctx.News.UserOptions.IsExternalBrowser = external;
					NewsDataSet.NewsRow row = source.ChannelRow.GetNewsRows().Single(r => r.title == (external ? "new window" : "preview"));
					row.link = server.Prefix + "article.html?" + external;
					row.description = "説明";
					List.Focus();
					foreach (ListViewItem item in List.Items)
						item.Selected = item.Text == row.title;
					IHTMLElement link = RenderedElement(doc => doc.links.Cast<IHTMLElement>().FirstOrDefault(e => (string)e.getAttribute("href", 2) == row.link));
					NewsItem.MarkRead(row, false);
					link.click();
					if (external)
					{
						Form window = null;
						// With the external option on, a separate form titled with the page's
						// title opens; its browser control must be at the row's link.
						HtmlControlTests.Pump(() => (window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "記事のページ")) != null);
						Assert.Equal(row.link, ((AxSHDocVw.AxWebBrowser)window.Controls[0]).LocationURL);
						window.Close();
					}
					else
						HtmlControlTests.Pump(() => view.LocationUrl == row.link && view.LocationName == "記事のページ", () => view.LocationUrl + " " + view.LocationName);
					Assert.False(NewsItem.IsUnread(row));
				}
				Ctx.News.UserOptions.IsExternalBrowser = false;
			}
		}

		[Fact]
		public void SyncRemovingTheSelectedChannelFallsBackToTheRoot()
		{
			// Errors already logged are counted first, so the end check compares against that
			// count instead of zero.
			int errors = Ctx.News.ErrorChannel.ChannelRow.GetNewsRows().Count(r => r.title == "更新エラー");
			using (TestHttpServer server = new TestHttpServer())
			{
				server.Put("/list.opml", "text/xml", "<opml version='1.0'><body><outline text='A' xmlUrl='http://127.0.0.1/a.xml'/></body></opml>");
				Channel list = Ctx.News.RootChannel.FindChild(ChannelType.Subscribe, "リスト");
				list.Url = server.Prefix + "list.opml";
				Ctx.SelectedChannel = list.FindChild(ChannelType.Uri, "B");
				Idle();
				// The served list holds only A, so the update removes B, the selected channel.
				NetTests.UpdateAndWait(Ctx.News, list);
			}
			// The box shows when the stale selection is read before the tree drops its node.
			Assert.InRange(TestApp.CloseMessageBoxes(Idle), 0, 1);
			Assert.Same(Ctx.News.RootChannel, Ctx.SelectedChannel);
			// The tree drops the node and selects the root; the update logs no error.
			TreeView tree = Tree;
			TreeNode listNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "リスト");
			// Expanding the node ensures its child nodes are there to read.
			listNode.Expand();
			Assert.Equal(new[] { "A" }, listNode.Nodes.Cast<TreeNode>().Select(n => n.Text));
			Assert.Same(tree.Nodes[0], tree.SelectedNode);
			Assert.Equal(errors, Ctx.News.ErrorChannel.ChannelRow.GetNewsRows().Count(r => r.title == "更新エラー"));
		}

		[Fact]
		public void NewDataListsTheStandardListToSubscribeFrom()
		{
			// Fresh data holds the standard list at ProductInfo.OpmlUrl; the shared data is
			// expected to hold it as well.
			Assert.Equal(ProductInfo.OpmlUrl, CoreTests.NewNews().RootChannel.FindChild(ChannelType.Subscribe, "標準リスト").Url);
			Channel list = Ctx.News.RootChannel.FindChild(ChannelType.Subscribe, "標準リスト");
			// Saved and restored in finally, so later tests use the machine's proxy again. The
			// finally runs before the server is disposed.
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			using (TestHttpServer server = new TestHttpServer())
			try
			{
				// The list's server can't be reached here: a proxy on this machine answers for it.
				WebRequest.DefaultWebProxy = new WebProxy(server.Prefix);
				server.Put(new Uri(ProductInfo.OpmlUrl).AbsolutePath, "text/xml", "<opml version='1.0'><body><outline text='標準フィード' xmlUrl='" + server.Prefix + "feed.xml'/></body></opml>");
				server.Put("/feed.xml", "text/xml", "<rss version='2.0'><channel><title>標準フィード</title><item><title>標準の記事</title><link>http://127.0.0.1/standard</link></item></channel></rss>");
				// すべて更新
				NetTests.UpdateAndWait(Ctx.News, Ctx.News.RootChannel);
				Channel feed = list.ChildChannels.Single();
				Assert.False(feed.IsSubscribed);
				Ctx.SelectedChannel = feed;
				Ctx.Execute(CommandType.Subscribe);
				// Subscribing fetches the feed, and Pump waits until its one item has arrived.
				HtmlControlTests.Pump(() => feed.ChannelRow.GetNewsRows().Length == 1);
				Assert.True(feed.IsSubscribed);
			}
			finally
			{
				WebRequest.DefaultWebProxy = proxy;
			}
		}

		[Fact]
		public void SpaceTypesInTheAddressBox()
		{
			TextBox address = (TextBox)Form.Controls.Find("AddressTextBox", true)[0];
			Form.Activate();
			address.Focus();
			Idle();
			Assert.True(address.Focused);
			// False shows the key was left to the focused address box and not taken as a global
			// command.
			Assert.False(Form.HandleGlobalKey(' '));
		}

		[Fact]
		public void OptionsOkSavesSettings()
		{
			User user = Ctx.News.UserOptions;
			bool old = user.IsLogAsUnread;
			// OK is clicked while the form is shown, and the using disposes it afterwards; the two
			// asserts check that both changed values reached the user options.
			using (OptionsForm options = new OptionsForm())
			{
				options.Show();
				((CheckBox)options.Controls.Find("chkLogAsUnread", true)[0]).Checked = !old;
				((NumericUpDown)options.Controls.Find("Pop3Port", true)[0]).Value = 1010;
				((Button)options.Controls.Find("bOK", true)[0]).PerformClick();
			}
			Assert.Equal(!old, user.IsLogAsUnread);
			Assert.Equal(1010, user.Pop3Port);
		}

		[Fact]
		public void ProxyDialogKeepsARefusedAddressUnsaved()
		{
			// A message loop run after File > 終了 ends at once, so this runs before ExitQuitsWhileClosingHides.
			TestApp.Start();
			// The registry key under the tests' name set up in TestApp.Start; the finally removes
			// the value, and false means a missing value does not throw.
			Microsoft.Win32.RegistryKey key = ObvaDex.Application2.UserAppDataRegistry;
			key.SetValue("ProxyAddress", "proxy.invalid");
			bool clicked = false, keptOpen = false;
			using (Timer user = new Timer())
			try
			{
				user.Interval = 50;
				// Ticks every 50 ms on this thread while the dialog runs modally. A tick acts only
				// when the dialog is open, its OK button can be selected and no message box is
				// showing. The first such tick enters a bad host and clicks OK. After
				// CloseMessageBoxes closes the refusal, the next one finds the dialog still open
				// and cancels it.
				user.Tick += delegate
				{
					Form dialog = Application.OpenForms.OfType<Solveto.Net.DefaultProxy>().SingleOrDefault();
					if (dialog == null || !dialog.Controls["bOK"].CanSelect || Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm"))
						return;
					if (!clicked)
					{
						dialog.Controls.OfType<TextBox>().Single().Text = "bad host";
						((Button)dialog.Controls["bOK"]).PerformClick();
						clicked = true;
						return;
					}
					keptOpen = true;
					((Button)dialog.Controls["bCancel"]).PerformClick();
				};
				user.Start();
				Assert.Equal(1, TestApp.CloseMessageBoxes(() => Solveto.Net.DefaultProxy.ShowCustomizeDialog(null)));
				Assert.True(keptOpen);
				Assert.Equal("proxy.invalid", key.GetValue("ProxyAddress"));
			}
			finally
			{
				key.DeleteValue("ProxyAddress", false);
			}
		}
		[Fact]
		public void ExitQuitsWhileClosingHides()
		{
			// Closing only hides the form: it stays undisposed and can be shown again.
			Form.Close();
			Assert.False(Form.Visible);
			Assert.False(Form.IsDisposed);
			Form.Show();
			Idle();
			Menu("終了(&X)").PerformClick();
			Assert.False(Form.Visible);
			// Quitting writes the window position under the tests' registry key.
			Assert.NotNull(ObvaDex.Application2.UserAppDataRegistry.GetValue("Position"));
		}
	}

	/// <summary>
	/// Runs the test that quits the program last.
	/// </summary>
	public class ExitLastOrderer : ITestCaseOrderer
	{
		public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
		{
			// OrderBy on a bool puts false before true, so only ExitQuitsWhileClosingHides moves
			// to the end. The sort is stable, so the other tests keep the order they were given
			// in.
			return testCases.OrderBy(t => t.TestMethod.Method.Name == "ExitQuitsWhileClosingHides");
		}
	}
}
