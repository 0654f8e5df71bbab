/*
 * Shows news in an embedded HTML browser, either by writing articles as HTML into the body of a
 * local template page or by navigating to an article's link or a channel's protocol URL. Changes
 * come from the CommandContext's DelayedChanged event into UpdatePreview, which uses
 * GetNeedsRender to choose between rendering in place, navigating and doing nothing. Render builds
 * the HTML in a string, swaps it into the body, then PostRender sets the base target, restores the
 * scroll position and starts the mark-read timer. Clicks on the rendered page find the article
 * through its NGId attribute and mark it read, mark it for later or select it. CurrentRow is
 * shared by rendering, navigation and the view timer and names the single article on display.
 */
using System;
using System.Collections;
using System.Data;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using mshtml;
using Solveto.Html;
using RalneRo.Core;

namespace RalneRo.Windows
{
	/// <summary>
	/// Keeps what is on display in CurrentRow, CurrentChannelId and LastScrollPosition, which
	/// UpdatePreview compares with the CommandContext to decide whether to redraw.
	/// </summary>
	public class NewsContentView : HtmlControl
	{
		/// <summary>
		/// Written instead of articles when the item view reports its recursive view or filter as
		/// disabled; see WriteRenderingHtml.
		/// </summary>
		private const string ExpiredHtml = "<p>体験版のご利用期限を過ぎました。ご購入いただくまで、以下の機能はご利用いただけません。</p><ul>\r\n<li>オフライン用にページをキャッシュに取得する機能</li>\r\n<li>キーワードで記事をフィルターする機能</li>\r\n<li>フォルダー内の記事を一覧で表示する機能</li>\r\n<li>メール連携機能、自動既読設定機能</li>\r\n<li>保存できる記事の数は 1,000 になります</li>\r\n</ul>\r\n<p>製品版をご購入いただくと、すべての機能をご利用いただけます。</p>\r\n<p>詳細は、[ヘルプ] メニューの [製品登録] をご参照ください。</p>";
		/// <summary>
		/// Relative path of the template page, resolved against the assembly folder by BaseHtmlUri.
		/// </summary>
		private static readonly string BaseHtmlName = Path.Combine("Html", "Base.htm");

		private System.ComponentModel.IContainer components;
		private ContextMenu ItemMenu;
		private MenuItem menuItem1;
		/// <summary>
		/// Counts down once for the shown row and marks it read on tick; StartViewTimer and
		/// StopViewTimer control it.
		/// </summary>
		private System.Windows.Forms.Timer ViewTimer;

		public NewsContentView()
		{
			InitializeComponent();

			IsIOleClientSite = true;
			NavigateToBlank();
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing && null != components)
				components.Dispose();

			base.Dispose( disposing );
		}

		private string TraceCategory
		{
			get
			{
				return "NewsContentView";
			}
		}

		#region Component Designer generated code
		/// <summary> 
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ViewTimer = new System.Windows.Forms.Timer(this.components);
			this.ItemMenu = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			((System.ComponentModel.ISupportInitialize)(this.WebBrowser)).BeginInit();
			((System.Windows.Forms.Control)(this.WebBrowser)).Size = new System.Drawing.Size(150, 130);
			this.ViewTimer.Tick += new System.EventHandler(this.OnViewTimerTick);
			((System.Windows.Forms.Menu)(this.ItemMenu)).MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
			this.menuItem1});
			this.menuItem1.Index = 0;
			this.menuItem1.Text = "ここより上をすべて既読にする";
			this.menuItem1.Click += new System.EventHandler(this.OnMarkReadAbove);
			this.Name = "NewsContentView";
			this.Size = new System.Drawing.Size(150, 130);
			((System.ComponentModel.ISupportInitialize)(this.WebBrowser)).EndInit();
		}
		#endregion

		private CommandContext _CommandContext;
		[DefaultValue(null)]
		public CommandContext CommandContext
		{
			get
			{
				return _CommandContext;
			}
			set
			{
				// Unhooks the old context before the swap so that it no longer drives this view.
				if (null != CommandContext)
					CommandContext.DelayedChanged -= new CommandContextEventHandler(OnDelayedChanged);

				_CommandContext = value;

				if (null != CommandContext)
					CommandContext.DelayedChanged += new CommandContextEventHandler(OnDelayedChanged);

				// Refreshes at once instead of waiting for the next DelayedChanged event.
				UpdatePreview();
			}
		}

		public News News
		{
			get
			{
				if (null == CommandContext)
					return null;

				return CommandContext.News;
			}
		}

		public NewsItemView NewsItemView
		{
			get
			{
				if (null == News)
					return null;

				return News.NewsItemView;
			}
		}

		/// <summary>
		/// In single-item mode, flag, view item or selection changes redraw. On the rendered
		/// multi-item page only flag or view changes redraw, and a selection change alone just
		/// scrolls to the selected article. While another page is shown, only a channel change
		/// counts.
		/// </summary>
		private void OnDelayedChanged(object sender, CommandContextEventArgs e)
		{
			bool f = false;
			if (!ShowMultipleItems)
			{
				f = e.FlagsChanged || e.ViewItemChanged || e.SelectedNewsChanged;
			}
			else if (IsRenderedContent)
			{
				f = e.FlagsChanged || e.ViewItemChanged;

				if (!f && e.SelectedNewsChanged)
					ScrollToSelectedNews();
			}
			else
			{
				f = e.SelectedChannelChanged;
			}

			if (f)
				UpdatePreview();
		}

		/// <summary>
		/// Returns false when there is no channel or the browser is already at its URL, so the
		/// caller renders instead. Before the first document completes, the URL is parked for
		/// OnDocumentComplete. CurrentRow is cleared because no single article is shown.
		/// </summary>
		private bool NavigateToProtocolUrl(Channel channel)
		{
			if (null == channel)
				return false;

			string u = channel.ProtocolUrl;

			if (IsLocation(u))
				return false;

			if (IsFirstDocumentCompleteDone)
				Navigate(u);
			else
				this.DelayedNavigateUrl = u;

			this.CurrentRow = null;
			return true;
		}
		/// <summary>
		/// Set only while the first document is still loading; OnDocumentComplete navigates to it
		/// and clears it.
		/// </summary>
		private string DelayedNavigateUrl;

		/// <summary>
		/// Channel id seen by the last UpdatePreview; a different id means the channel switched and
		/// scrolling restarts at the top.
		/// </summary>
		private int CurrentChannelId = 0;
		private bool _ShowMultipleItems = true;
		/// <summary>
		/// True puts every row of the item view on one page; false shows only the first renderable
		/// selected row. Setting it only stores the value, and the next UpdatePreview uses it.
		/// </summary>
		public bool ShowMultipleItems
		{
			get
			{
				return this._ShowMultipleItems;
			}
			set
			{
				if (this._ShowMultipleItems == value)
					return;

				this._ShowMultipleItems = value;
			}
		}

		/// <summary>
		/// Null while a list of many articles or a channel page is shown, so StartViewTimer does
		/// nothing then.
		/// </summary>
		private NewsDataSet.NewsRow CurrentRow;

		/// <summary>
		/// Returns the single article written, or null when the welcome text, the expired text or a
		/// multi-article list is written.
		/// </summary>
		private NewsDataSet.NewsRow WriteRenderingHtml(TextWriter writer)
		{
			NewsItemView view = NewsItemView;
			NewsDataSet.NewsRow row = null;

			if (view.IsNewData)
			{
				writer.Write(ProductInfo.WelcomeHtml);
			}
			else if (view.IsRecursiveViewDisabled || view.IsFilterDisabled)
			{
				writer.Write(ExpiredHtml);
			}
			else
			{
				row = RenderArticles(writer);
			}

			return row;
		}

		/// <summary>
		/// In single-item mode, returns the first selected row that writes without error.
		/// </summary>
		private NewsDataSet.NewsRow RenderArticles(TextWriter writer)
		{
			NewsItemView view = NewsItemView;

			Channel channel = view.GetChannelIfSingle();
			if (null != channel)
				channel.WriteHtml(writer, false, false);

			if (ShowMultipleItems)
			{
				News news = News;
				int maxItems = news.UserOptions.WebViewMaxItems;
				int index = 0;

				// Rows are read under the data reader lock; a row deleted meanwhile throws
				// RowNotInTableException and is skipped.
				using (news.DataLock.AcquireReaderLock())
				{
					foreach (DataRowView rowView in view)
					{
						NewsDataSet.NewsRow row = (NewsDataSet.NewsRow)rowView.Row;

						try
						{
							RenderArticle(writer, row);
						}
						catch (RowNotInTableException)
						{
						}

						// Counted even for a skipped row, so the cap is on rows visited, not rows
						// written.
						index++;

						// With WebViewMaxItems 50 and 120 rows, the note "120 … 50" is written
						// after the 50th row and the loop stops; a cap of 0 or less never matches,
						// so every row is written.
						if (maxItems == index)
						{
							writer.Write("<p>[");
							writer.Write(view.Count);
							writer.Write(" 件中 ");
							writer.Write(maxItems);
							writer.Write(" 件表示中]</p>");
							break;
						}
					}
				}
			}
			else
			{
				foreach (NewsDataSet.NewsRow row in this.CommandContext.SelectedNewsRows)
				{
					if (RenderArticle(writer, row))
						return row;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns false for null or a row removed from its table, so callers can try the next row.
		/// </summary>
		private bool RenderArticle(TextWriter writer, NewsDataSet.NewsRow row)
		{
			if (row == null)
				return false;

			try
			{
				NewsItem.WriteHtml(writer, row);
				return true;
			}
			catch (RowNotInTableException)
			{
			}

			return false;
		}

		public void Navigate(NewsDataSet.NewsRow row)
		{
			// Restarts the timer only for a different row, so opening the same row again keeps its
			// countdown.
			if (CurrentRow != row)
			{
				StopViewTimer();
				CurrentRow = row;
				StartViewTimer();
			}

			string url = row.link;
			Navigate(url);
		}

		/// <summary>
		/// The wait cursor is restored in the finally block, on every return path.
		/// </summary>
		public void UpdatePreview()
		{
			Cursor lastCursor = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;

			try
			{
				StopViewTimer();

				bool f = IsRenderedContent;

				int c = this.CommandContext.SelectedChannelId;
				bool isChannelChanged = (c != CurrentChannelId);

				if (f)
				{
					// Same channel keeps the reader's place; a new channel starts at the top.
					if (c == CurrentChannelId)
						SaveScrollPosition();
					else
						LastScrollPosition = 0;
				}

				NewsDataSet.NewsRow row;
				bool fNeedsRender = GetNeedsRender(out row);
				CurrentRow = row;
				CurrentChannelId = c;

				if (fNeedsRender)
				{
					// A row with a link but no description has nothing to render, so with
					// auto-navigate on it is marked read and its link opened.
					if ((null != row) && !row.IslinkNull() && row.IsdescriptionNull() && News.UserOptions.IsAutoNavigate)
					{
						News news = News;
						NewsItem.MarkReadAndClearLater(row, news.UserOptions.IsClearLaterOnOpen);
						Navigate(row);
						return;
					}
				}

				// On the rendered page in the same channel, the body is redrawn in place even when
				// fNeedsRender is false.
				if (f && !isChannelChanged)
				{
					Render();
					return;
				}
				
				// Otherwise the channel's protocol URL wins; rendering happens only when that
				// navigation isn't started. If neither branch applies, the current page stays.
				if
				(
					(fNeedsRender || isChannelChanged)
					&& !NavigateToProtocolUrl(this.CommandContext.SelectedChannel)
				)
				{
					Render();
					return;
				}
			}
			finally
			{
				Cursor.Current = lastCursor;
			}
		}

		/// <summary>
		/// An empty list needs rendering only when welcome or expired text is due. More than one
		/// row in multi-item mode always renders. Otherwise the first readable row decides: no
		/// render if it is CurrentRow or the browser is at its link. currentRow is filled only in
		/// single-item mode.
		/// </summary>
		private bool GetNeedsRender(out NewsDataSet.NewsRow currentRow)
		{
			currentRow = null;

			IList list;

			if (!ShowMultipleItems)
				list = this.CommandContext.SelectedNewsRows;
			else
				list = NewsItemView;

			if (null == list || list.Count == 0)
			{
				NewsItemView view = NewsItemView;
				if (view.IsNewData || view.IsRecursiveViewDisabled || view.IsFilterDisabled)
					return true;

				return false;
			}

			if (ShowMultipleItems && list.Count > 1)
				return true;

			for (int i = 0; i < list.Count; i++)
			{
				try
				{
					object item = list[i];
					NewsDataSet.NewsRow row = (item is DataRowView)
						? (NewsDataSet.NewsRow)((DataRowView)item).Row
						: (NewsDataSet.NewsRow)item;

					if (!ShowMultipleItems)
						currentRow = row;

					if (row == CurrentRow)
						return false;

					if (!row.IslinkNull() && IsLocation(row.link))
						return false;

					return true;
				}
				catch (RowNotInTableException)
				{
					// A row removed from its table is skipped and the next one is tried.
					currentRow = null;
					continue;
				}
			}

			return false;
		}

		/// <summary>
		/// Does nothing until a document with a body exists; only the body changes, so the
		/// template's base element stays for PostRender.
		/// </summary>
		private void Render()
		{
			IHTMLDocument2 document = Document;
			if (null == document)
				return;

			IHTMLElement body = document.body;
			if (null == body)
				return;

			// Preallocates 4,194,304 characters (1024 * 1024 * 4) for the HTML buffer.
			StringBuilder sb = new StringBuilder(1024 * 1024 * 4);
			StringWriter writer = new StringWriter(sb);

			RenderBodyInnerHtml(writer);

			writer.Close();
			string html = sb.ToString();

			body.innerHTML = html;

			PostRender();
		}

		private void RenderBodyInnerHtml(TextWriter writer)
		{
			// Stores the rendered single row, so the timer and GetNeedsRender see what is shown.
			CurrentRow = WriteRenderingHtml(writer);
		}

		private void PostRender()
		{
			User user = News.UserOptions;

			IHTMLElementCollection bases = (IHTMLElementCollection)Document.all.tags("base");
			if (null != bases && bases.length > 0)
			{
				IHTMLBaseElement b = (IHTMLBaseElement)bases.item(null, 0);
				// "_blank" opens links in a new window when the external browser option is on; an
				// empty target clears it.
				b.target = user.IsExternalBrowser ? "_blank" : "";
			}

			// Scroll is restored only for the multi-item list, using the value UpdatePreview or a
			// click saved.
			if (ShowMultipleItems)
				RestoreScrollPosition();

			StartViewTimer();
		}

		protected override void OnBeforeNavigate2(object sender, HtmlBeforeNavigateEventArgs e)
		{
			// Leaving the template page clears the flag; OnDocumentComplete sets it again before
			// rendering.
			if (!GetIsRenderedContent(e.Url))
				IsRenderedContentCompleted = false;

			base.OnBeforeNavigate2 (sender, e);
		}

		protected override void OnNavigateComplete2(object sender, HtmlNavigationEventArgs e)
		{
			base.OnNavigateComplete2 (sender, e);

			News news = News;

			// Keeps the selection in step with the URL reached: a channel URL selects that
			// channel, otherwise a matching article row is selected.
			Channel channel = news.FindChannel(e.Url);
			if (null != channel)
			{
				CommandContext.SelectedChannel = channel;
			}
			else 
			{
				NewsDataSet.NewsRow row = news.FindNewsRow(e.Url);
				if (null != row)
				{
					CommandContext.SelectNews(row, true, true);
				}
			}
		}

		public bool IsRenderedContentCompleted = false;
		protected override void OnDocumentComplete(object sender, HtmlNavigationEventArgs e)
		{
			base.OnDocumentComplete (sender, e);

			// Only the final completion of a page is handled. A parked URL goes first, then the
			// template page is filled by Render.
			bool fFinal = IsFinalDocumentComplete(e);

			if (!fFinal)
				return;

			if (null != DelayedNavigateUrl)
			{
				Navigate(DelayedNavigateUrl);
				DelayedNavigateUrl = null;
				return;
			}

			if (IsRenderedContent)
			{
				IsRenderedContentCompleted = true;

				Render();
				return;
			}

			if (IsFinalDocumentComplete(e) && News.UserOptions.IsMarkSameUrl)
			{
				News news = News;

				bool clearLater = news.UserOptions.IsClearLaterOnOpen;

				// Marks articles with the finished URL read, and those with LastNavigatedUrl too
				// when it differs ignoring case.
				NewsItem.MarkReadByUrl(news, e.Url, clearLater);

				string lastUrl = LastNavigatedUrl;
				if (null != lastUrl && lastUrl.Length != 0 && string.Compare(e.Url, lastUrl, true) != 0)
				{
					NewsItem.MarkReadByUrl(news, lastUrl, clearLater);
				}
			}
		}

		protected override void OnTranslateUrl (ref string url)
		{
			base.OnTranslateUrl (ref url);

			// Any URL of the product's scheme is loaded from the local template file.
			if (ProductInfo.IsUrlSchema(url))
			{
				url = BaseHtmlUri.LocalPath;
			}
		}

		private static Uri _base = null;
		private static Uri BaseHtmlUri
		{
			get
			{
				if (null != _base)
					return _base;

				// The template ships beside this part's assembly, which is the program's folder.
				string baseDir = Path.GetDirectoryName(new Uri(typeof(NewsContentView).Assembly.CodeBase).LocalPath);
				string path = Path.Combine(baseDir, BaseHtmlName);
				// Falls back to the template in the source tree when it is not next to the
				// assembly; throws when neither exists. The resolved Uri is cached for the
				// process.
				if (!File.Exists(path))
				{
					path = Path.Combine(baseDir, "..", "..", "..", "RalneRo.Windows", BaseHtmlName);

					if (!File.Exists(path))
						throw new FileNotFoundException("テンプレートが見つかりません。再度セットアップを実行してみてください。");
				}

				_base = new Uri(path);
				return _base;
			}
		}

		/// <summary>
		/// True while the browser shows the product-scheme page that Render fills.
		/// </summary>
		public bool IsRenderedContent
		{
			get
			{
				return ProductInfo.IsUrlSchema(LocationUrl);
			}
		}

		private static bool GetIsRenderedContent(string url)
		{
			return ProductInfo.IsUrlSchema(url);
		}
		
		public void SaveScrollPosition()
		{
			LastScrollPosition = ScrollPosition;
		}

		/// <summary>
		/// -1 means nothing saved, so RestoreScrollPosition does nothing.
		/// </summary>
		private int LastScrollPosition = -1;
		public void RestoreScrollPosition()
		{
			if (LastScrollPosition < 0 || ScrollPosition == LastScrollPosition)
				return;

			// Pending window messages are processed before the scroll is set.
			Application.DoEvents();
			ScrollPosition = LastScrollPosition;
		}

		/// <summary>
		/// Uses only the first selected id; false when nothing is selected or no link carries that
		/// NGId.
		/// </summary>
		private bool ScrollToSelectedNews()
		{
			int[] selectedIds = this.CommandContext.SelectedNewsIds;

			if (null != selectedIds && selectedIds.Length != 0)
				return ScrollToNewsId(selectedIds[0]);

			return false;
		}

		private bool ScrollToNewsId(int id)
		{
			foreach (IHTMLElement a in Document.links)
			{
				int newsId = GetIdInt(a, "NGId");

				if (newsId == id)
				{
					a.scrollIntoView(true);
					return true;
				}
			}

			return false;
		}

		protected override void OnClickHtml(object sender, HtmlEventArgs e)
		{
			base.OnClickHtml (sender, e);

			if (IsRenderedContent)
			{
				// Saved before handling, so a redraw caused by the click returns to the same spot.
				SaveScrollPosition();
			}

			IHTMLElement srcElement = e.srcElement;
			// MarkRead always returns true, so the browser's default click action still runs.
			e.IHTMLEventObj.returnValue = MarkRead(srcElement, e.IHTMLEventObj.shiftKey);
		}

		private bool MarkRead(IHTMLElement element, bool shiftKey)
		{
			string tag = element.tagName.ToUpper();
			// The nearest element or ancestor with NGId gives the article id; 0 means the click
			// was not on an article.
			int id = GetIdIntAnyParents(element, "NGId");

			if (id != 0)
			{
				NewsDataSet.NewsRow row = News.FindNewsRow(id);
				if (null != row) switch (tag)
				{
					case "A":
						this.CommandContext.SelectedNewsRows = new NewsDataSet.NewsRow[]{row};
						NewsItem.MarkReadAndClearLater(row, News.UserOptions.IsClearLaterOnOpen);
						break;
					case "INPUT":
						IHTMLInputElement input = element as IHTMLInputElement;
						if (null == input)
							break;

						string cmd = GetIdString(element, "NGCmd");
						bool fChecked = input.@checked;

						// With Shift in multi-item mode, the command covers every row from the top
						// of the list through this one.
						NewsDataSet.NewsRow[] markedRows = GetNewsRows(row, shiftKey);
						switch (cmd)
						{
							case "MarkRead":
								NewsItem.MarkRead(markedRows, fChecked);
								this.CommandContext.SelectedNewsRows = markedRows;
								break;
							case "MarkLater":
								NewsItem.MarkLater(markedRows, fChecked);
								this.CommandContext.SelectedNewsRows = markedRows;
								break;
							case "Select":
								this.CommandContext.SelectNews(markedRows, input.@checked, false);
								break;
						}

						if (shiftKey)
							ScrollToTop();
						break;
					case "SPAN":
						string className = element.className ?? "";

						switch (className)
						{
							case "M":
								ShowItemMenu(element, row);
								break;
						}
						break;
				}
			}

			return true;
		}

		protected override void OnKeyPressHtml (object sender, HtmlEventArgs e)
		{
			base.OnKeyPressHtml (sender, e);

			if (!IsRenderedContent)
				return;

			MainForm mf = FindForm() as MainForm;
			if (null != mf)
			{
				bool r = mf.HandleGlobalKey(e.KeyChar);
				// Keys in the rendered page are passed to the main form; the browser's own
				// handling is cancelled only for a key the main form took.
				if (r)
					e.IHTMLEventObj.returnValue = false;
			}
		}

		private NewsDataSet.NewsRow ItemMenuRow = null;
		/// <summary>
		/// Finds the element's bottom-right corner by adding offsets up the offsetParent chain less
		/// scroll. A 20x15 span at offsetLeft 100, offsetTop 400 in a body scrolled 300 gives x =
		/// 20 + 100 = 120, y = 14 + 400 - 300 = 114.
		/// </summary>
		private void ShowItemMenu(IHTMLElement element, NewsDataSet.NewsRow row)
		{
			int x = element.offsetWidth;
			int y = element.offsetHeight - 1;
			while (null != element)
			{
				x += element.offsetLeft;
				y += element.offsetTop;

				IHTMLElement2 e2 = element as IHTMLElement2;
				if (null != e2)
				{
					x -= e2.scrollLeft;
					y -= e2.scrollTop;
				}
			
				element = element.offsetParent;
			}

			// Kept for OnMarkReadAbove, which the menu's only item calls.
			this.ItemMenuRow = row;
			ItemMenu.Show(this, new Point(x, y));
		}

		private void OnMarkReadAbove(object sender, EventArgs e)
		{
			MarkRead(this.ItemMenuRow, true, true);
		}

		/// <summary>
		/// f is the read state to set; fAbove widens the rows to all above and scrolls to the top.
		/// </summary>
		private void MarkRead(NewsDataSet.NewsRow row, bool f, bool fAbove)
		{
			if (null == row)
				return;

			NewsDataSet.NewsRow[] rows = GetNewsRows(row, fAbove);
			NewsItem.MarkRead(rows, f);
			this.CommandContext.SelectedNewsRows = rows;

			if (fAbove)
				ScrollToTop();
		}

		/// <summary>
		/// For view A, B, C, D and row C with Shift, returns A, B, C. Single-item mode, no Shift or
		/// a row not in the view gives just the row.
		/// </summary>
		private NewsDataSet.NewsRow[] GetNewsRows(NewsDataSet.NewsRow row, bool shiftKey)
		{
			if (ShowMultipleItems)
			{
				if (shiftKey)
				{
					ArrayList ar = new System.Collections.ArrayList();

					foreach (DataRowView rv in NewsItemView)
					{
						NewsDataSet.NewsRow rowTemp = (NewsDataSet.NewsRow)rv.Row;
						ar.Add(rowTemp);

						if (rowTemp == row)
							return (NewsDataSet.NewsRow[])ar.ToArray(typeof(NewsDataSet.NewsRow));
					}
				}
			}

			return new NewsDataSet.NewsRow[]{row};
		}

		/// <summary>
		/// Convert.ToInt32 throws FormatException for a non-numeric value.
		/// </summary>
		private static int GetIdIntAnyParents(IHTMLElement element, string attributeName)
		{
			while (null != element)
			{
				string strId = GetIdString(element, attributeName);

				if (null != strId && strId.Length != 0)
				{
					return Convert.ToInt32(strId);
				}

				element = element.parentElement;
			}

			return 0;
		}

		private static int GetIdInt(IHTMLElement element, string attributeName)
		{
			string strId = GetIdString(element, attributeName);
			if (null == strId || strId.Length == 0)
				return 0;

			return Convert.ToInt32(strId);
		}

		private static string GetIdString(IHTMLElement element, string attributeName)
		{
			object oId = element.getAttribute(attributeName, 2);
			// A missing attribute can come back as null or DBNull; both map to null.
			if (null == oId || Convert.IsDBNull(oId))
				return null;

			return (string)oId;
		}

		/// <summary>
		/// Stopping first lets a restart replace any pending countdown. Runs only for a single
		/// shown row and a nonzero interval.
		/// </summary>
		private void StartViewTimer()
		{
			StopViewTimer();

			if (null == CurrentRow)
				return;

			TimeSpan span = News.UserOptions.MarkReadInterval;
			if (span == TimeSpan.Zero)
				return;

			ViewTimer.Interval = (int)(span.TotalMilliseconds);
			ViewTimer.Start();
		}

		private void StopViewTimer()
		{
			ViewTimer.Stop();
		}

		private void OnViewTimerTick(object sender, EventArgs e)
		{
			// Stopping here makes the timer one-shot, so each showing marks the row once.
			StopViewTimer();

			if (null == CurrentRow)
				return;

			NewsItem.MarkRead(CurrentRow, true);
		}
	}
}
