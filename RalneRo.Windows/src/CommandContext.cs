/*
 * Acts as the application context for a Windows Forms news reader. It enforces a single running
 * instance, loads the news data (offering a backup or a fresh start on failure), builds the main
 * form and registers every menu and toolbar command with the shared command manager. It also holds
 * the UI's selection state: the selected channel, the selected news rows and which pane has focus.
 * Change notices from selection, data, filter and option events only set flags in a pending args
 * object. Application.Idle then delivers those flags through DelayedChanged once the main form is
 * visible. Run is the entry point: it builds the context, runs the message loop and saves on exit.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Text;
using System.Threading;
using Solveto;
using Solveto.Net;
using Solveto.Windows.Forms;
using ObvaDex;
using RalneRo.Core;

namespace RalneRo.Windows
{
	public class CommandContext : ApplicationContext
	{
		/// <summary>
		/// Each constant is an image's position in the strip that LoadImageList cuts into square
		/// images; command and tree code use these indices.
		/// </summary>
		public const int ImageFolder = 0;
		public const int ImageNewFolder = 1;
		public const int ImageUriFolder = 2;
		public const int ImageUri = 3;
		public const int ImageUriDisabled = 4;
		public const int ImageNewUri = 5;
		public const int ImageSubscribe = 8;
		public const int ImageUnsubscribe = 9;
		public const int ImageSearch = 10;
		public const int ImageNewSearch = 11;
		public const int ImageRefresh = 12;
		public const int ImageDelete = 13;
		public const int ImageMail = 14;
		public const int ImageMailOpen = 15;
		public const int ImageMailMulti = 16;
		public const int ImageMailOpenMulti = 17;
		public const int ImageGoForward = 18;
		public const int ImageGoBack = 19;
		public const int ImageSyncFolder = 20;
		
		private Icon _ProductIcon;
		private ImageList SmallImageList;
		private ImageList LargeImageList;
		/// <summary>
		/// Created lazily by IsSingleInstance and kept, so later checks reuse the same object.
		/// </summary>
		private SingleInstance _instance;
		public readonly News News;
		public readonly global::Solveto.Windows.Forms.CommandManager CommandManager;
		/// <summary>
		/// Set only at the end of a constructor that got all the way through; it stays null in a
		/// second process or when loading was declined.
		/// </summary>
		public static CommandContext Current = null;

		public CommandContext()
		{
			// A second process returns here with News and CommandManager still null. Run then
			// forwards "Activate" to the first process.
			if (!IsSingleInstance)
				return;

			OnOemTypeChanged();
			// The startup window is told to dispose itself once MainForm becomes visible.
			ThreadedApplication wait = new ThreadedApplication(ProductInfo.DisplayName + " を起動しています...");

			News news = new News();
			this.News = news;

			// Loading happens before MainForm exists, so Owner is still null and any load-error
			// dialog has no owner. If the user declines, the context ends here, before the form is
			// built, and Run returns without showing it.
			LoadFile();
			if (News.CurrentFile == null)
				return;

			// MainForm must exist before CreateCommands, which takes the back and forward commands
			// from the form's preview pane.
			CommandManager = global::Solveto.Windows.Forms.CommandManager.Default;

			MainForm = new MainForm(this);
			wait.DisposeOnVisible = MainForm;

			CreateCommands();
			// These handlers only set flags in _args; OnIdle delivers them later.
			news.BeforeUpdate += new CancelEventHandler(OnBeforeUpdate);
			news.NewsItemChanged += new EventHandler(OnNewsItemChanged);
			news.UserOptions.FlagsChanged += new EventHandler(OnFlagsChanged);
			news.NewsItemView.FilterOrSortChanged += new EventHandler(OnFilterOrSortChanged);
			Application.Idle += new EventHandler(OnIdle);

			Current = this;
		}

		protected override void Dispose(bool disposing)
		{
			// News is null when the constructor returned early in a second process.
			if (News != null)
				News.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Loads the image strips and icon, preferring the current OEM edition's resources through
		/// GetStream.
		/// </summary>
		private void OnOemTypeChanged()
		{
			SmallImageList = LoadImageList("ImageList.bmp");
			LargeImageList = LoadImageList("ImageListL.bmp");
			_ProductIcon = LoadIcon("RalneRo.ico");
		}

		public Icon ProductIcon
		{
			get
			{
				return _ProductIcon;
			}
		}

		public ImageList ToolbarImageList
		{
			get
			{
				// Every declared edition uses the small images.
				switch (ProductInfo.OemType)
				{
					case OemType.None:
						return SmallImageList;
				}

				return SmallImageList;
			}
		}

		public ImageList TreeViewImageList
		{
			get
			{
				return SmallImageList;
			}
		}

		/// <summary>
		/// Cuts the bitmap into square images whose side is the bitmap's height. For example, a
		/// strip 16 pixels high and 336 wide yields 21 images of 16×16. Only 24-bit and 8-bit
		/// indexed bitmaps set ColorDepth; any other format keeps the ImageList default.
		/// </summary>
		private ImageList LoadImageList(string name)
		{
			Stream stream = GetStream(name);
			Image bitmap = Image.FromStream(stream);
			ImageList images = new ImageList();
			images.ImageSize = new Size(bitmap.Height, bitmap.Height);
			switch (bitmap.PixelFormat)
			{
				case PixelFormat.Format24bppRgb:
					images.ColorDepth = ColorDepth.Depth24Bit;
					break;

				case PixelFormat.Format8bppIndexed:
					images.ColorDepth = ColorDepth.Depth8Bit;
					break;

				default:
					break;
			}

			images.Images.AddStrip(bitmap);
			// Magenta pixels in the strip are drawn as transparent.
			images.TransparentColor = Color.Magenta;
			return images;
		}

		private Icon LoadIcon(string name)
		{
			Stream stream = GetStream(name);
			return new Icon(stream);
		}

		/// <summary>
		/// Looks first for an edition-specific resource, then for the shared one, both named
		/// relative to CommandContext's namespace. For OemType.None and "RalneRo.ico",
		/// "Icons.OemNone.RalneRo.ico" is tried before "Icons.RalneRo.ico". The method returns null
		/// when neither exists.
		/// </summary>
		private Stream GetStream(string name)
		{
			Type type = typeof(CommandContext);
			Assembly asm = type.Assembly;
			Stream stream = asm.GetManifestResourceStream(type,
				"Icons.Oem" + ProductInfo.OemType + "." + name);
			if (stream != null)
				return stream;

			return asm.GetManifestResourceStream(type, "Icons." + name);
		}

		public static void Run()
		{
			try
			{
				// Failures from enabling visual styles are ignored, so startup continues with the
				// default look.
				Application.EnableVisualStyles();
				Application.DoEvents();
			}
			catch
			{}
			CommandContext ctx;
			try
			{
				ctx = new CommandContext();
				// A second process hands its activation request to the running one and exits
				// without showing any window.
				if (!ctx.IsSingleInstance)
				{
					ctx._instance.SendData("Activate");
					return;
				}
			}
			catch (Exception err)
			{
				// Constructor errors have no owner window, because MainForm may not exist yet.
				Application2.ShowError(null, "起動できませんでした。", err);
				return;
			}

			// MainForm is null when the user declined to continue after a load error.
			if (ctx.MainForm == null)
				return;
			Application2.Run(ctx);
			// Runs after the message loop ends, including after File > Exit, so data is saved on
			// every normal shutdown.
			ctx.SaveFile();
		}

		/// <summary>
		/// The first call creates the SingleInstance and registers OnDataReceived. IsCreated tells
		/// whether this process is the one that holds the instance.
		/// </summary>
		private bool IsSingleInstance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new SingleInstance(
						typeof(CommandContext),
						new DataReceivedEventHandler(OnDataReceived));
				}
				return _instance.IsCreated;
			}
		}

		/// <summary>
		/// The payload is ignored: any message from another process brings the main window forward.
		/// </summary>
		private void OnDataReceived(object sender, DataReceivedEventArgs e)
		{
			ActivateMainForm();
		}

		/// <summary>
		/// A missing data file or directory gets no prompt and startup continues, so a first run
		/// starts without a dialog. Any other error first offers the backup, if one exists. When
		/// the backup also fails, its error moves on to the "start with new data" prompt. Answering
		/// No to either prompt sets CurrentFile to null and ends the thread. The constructor checks
		/// for that and returns, and SaveFile then skips the save.
		/// </summary>
		private void LoadFile()
		{
			Exception err = null;
			try
			{
				News.Load();
			}
			catch (FileNotFoundException)
			{
			}
			catch (DirectoryNotFoundException)
			{
			}
			catch (Exception ex)
			{
				err = ex;
			}
			if (err == null)
				return;

			FileInfo backup = new FileInfo(News.BackupPath);
			if (backup.Exists)
			{
				DialogResult res = Application2.ShowError(
					Owner,
					"データをロードできませんでした。\r\n\r\n1つ前のバックアップからロードしますか?",
					err,
					MessageBoxButtons.YesNo);
				if (res == DialogResult.Yes)
				{
					try
					{
						News.Load(backup.FullName);
						return;
					}
					catch (Exception ex)
					{
						err = ex;
					}
				}
				else
				{
					// Clearing CurrentFile also stops SaveFile from writing over the data that
					// could not be read.
					News.CurrentFile = null;
					ExitThread();
					return;
				}
			}

			DialogResult res2 = Application2.ShowError(
				Owner,
				"データをロードできませんでした。\r\n\r\n新しいデータで開始しますか?",
				err,
				MessageBoxButtons.YesNo);
			if (res2 != DialogResult.Yes)
			{
				News.CurrentFile = null;
				ExitThread();
			}
		}

		/// <summary>
		/// Does nothing when the constructor returned early or loading was declined, so an unread
		/// data file is left alone.
		/// </summary>
		public void SaveFile()
		{
			if (News == null)
				return;

			if (News.CurrentFile == null)
				return;

			News.Save();
		}

		public NewsItemView NewsItemView
		{
			get
			{
				return News.NewsItemView;
			}
		}

		/// <summary>
		/// Stays null until the constructor creates MainForm, so dialogs shown during loading have
		/// no owner.
		/// </summary>
		public IWin32Window Owner
		{
			get
			{
				return MainForm;
			}
		}

		public MainForm NewsMainForm
		{
			get
			{
				return (MainForm)base.MainForm;
			}
		}

		/// <summary>
		/// Returns null before MainForm exists instead of throwing.
		/// </summary>
		public NewsContentView NewsContentView
		{
			get
			{
				MainForm mf = (MainForm)base.MainForm;
				if (mf == null)
					return null;

				return mf.ViewPanel.Preview;
			}
		}

		private void ActivateMainForm()
		{
			NewsMainForm.ShowAndActivate();
		}

		public void Execute(CommandType cmdtype)
		{
			CommandManager.Execute(cmdtype);
		}

		/// <summary>
		/// Commands are added in groups. Each group's update handler sets Enabled and Checked for
		/// the commands in it. The view filter and sort commands store their value in Tag; one
		/// shared handler applies it and another compares it to set the radio check.
		/// </summary>
		private void CreateCommands()
		{
			global::Solveto.Windows.Forms.CommandManager cmdmgr = CommandManager;
			cmdmgr.Add(CommandType.FileExit, "終了(&X)", new EventHandler(OnExit));

			// Channel
			CommandGroup cg = cmdmgr.Add(null, new EventHandler(OnUpdateChannelCommands));
			cg.Add(CommandType.AddFolder, "フォルダの追加(&F)", ImageNewFolder, new EventHandler(OnAddFolder));
			cg.Add(CommandType.AddURI, "ニュースの追加(&N)...", ImageNewUri, new EventHandler(OnAddSource));
			cg.Add(CommandType.AddFilter, "キーワード フィルタの追加(&K)", ImageNewSearch, new EventHandler(OnAddFilter));
			cg.Add(CommandType.Rename, "名前の変更(&M)", new EventHandler(OnRenameChannel), Shortcut.F2);
			cg.Add(CommandType.UpdateChannel, "ここから下を更新(&T)", ImageRefresh, new EventHandler(OnUpdate), Shortcut.ShiftF9);
			cg.Add(CommandType.UpdateAllChannels, "すべて更新(&A)", ImageRefresh, new EventHandler(OnUpdateAll), Shortcut.F9);
			cg.Add(CommandType.Subscribe, "購読(&S)", ImageSubscribe, new EventHandler(OnSubscribe), Shortcut.CtrlB);
			cg.Add(CommandType.Unsubscribe, "購読の取り止め(&U)", ImageUnsubscribe, new EventHandler(OnUnsubscribe));
			cg.Add(CommandType.ChannelProperty, "プロパティ(&R)...", new EventHandler(OnChannelProperty));
			cg.Add(CommandType.ExportChannelList, "フォルダ構造の書き出し(&E)...", new EventHandler(OnExportChannelList));
			cg.Add(CommandType.ExportSelectedChannelList, "ここから下のフォルダ構造を書き出し(&E)...", new EventHandler(OnExportSelectedChannelList));
			cg.Add(CommandType.ExportOpml, "OPML 書き出し(&P)...", new EventHandler(OnExportOpml));
			cg.Add(CommandType.ExportSelectedOpml, "ここから下を OPML 書き出し(&P)...", new EventHandler(OnExportSelectedOpml));

			// Edit
			cg = cmdmgr.Add(null, new EventHandler(OnUpdateEditCommands));
			cg.Add(CommandType.Delete, "削除(&D)", ImageDelete, new EventHandler(OnDelete), Shortcut.Del);

			// News
			cg = cmdmgr.Add(null, new EventHandler(OnUpdateNewsCommands));
			cg.Add(CommandType.SelectAll, "すべて選択(&A)", new EventHandler(OnSelectAll), Shortcut.CtrlA);
			cg.Add(CommandType.MarkRead, "既読にする(&K)", ImageMailOpen, new EventHandler(OnMarkRead), Shortcut.CtrlQ);
			cg.Add(CommandType.MarkUnread, "未読にする(&N)", ImageMail, new EventHandler(OnMarkUnread), Shortcut.CtrlU);
			cg.Add(CommandType.MarkReadAll, "すべてを既読にする(&E)", ImageMailOpenMulti, new EventHandler(OnMarkReadAll), Shortcut.CtrlShiftA);
			cg.Add(CommandType.MarkReadUnselected, "選択以外のすべてを既読にする(&U)", new EventHandler(OnMarkReadUnselected));
			cg.Add(CommandType.MarkLater, "後で読む(&L)", new EventHandler(OnMarkLater), Shortcut.CtrlL);

			// View
			cg = cmdmgr.Add(null, new EventHandler(OnUpdateViewCommands));
			cg.Add(CommandType.WebView, "Web 表示(&W)", new EventHandler(OnWebView), Shortcut.CtrlW);
			// Tag holds the item-state filter that OnFilterByItemState applies and
			// OnUpdateFilterByItemState compares.
			cmdmgr.Add(CommandType.ViewStateAll, "すべて表示(&A)", new EventHandler(OnFilterByItemState), new EventHandler(OnUpdateFilterByItemState)).Tag
				= NewsItemView.ItemViewStateValues.All;
			cmdmgr.Add(CommandType.ViewStateUnread, "未読のみを表示(&U)", new EventHandler(OnFilterByItemState), new EventHandler(OnUpdateFilterByItemState)).Tag
				= NewsItemView.ItemViewStateValues.Unread;
			cmdmgr.Add(CommandType.ViewStateUnreadOrLater, "未読と後で読むのみを表示(&O)", new EventHandler(OnFilterByItemState), new EventHandler(OnUpdateFilterByItemState)).Tag
				= NewsItemView.ItemViewStateValues.UnreadOrLater;
			cmdmgr.Add(CommandType.ViewStateLater, "後で読むのみを表示(&L)", new EventHandler(OnFilterByItemState), new EventHandler(OnUpdateFilterByItemState)).Tag
				= NewsItemView.ItemViewStateValues.Later;
			// TimeSpan.Zero means no date limit; OnViewDate also falls back to it when the active
			// span is chosen again.
			cmdmgr.Add(CommandType.ViewDateAll, "すべての日付を表示(&0)", new EventHandler(OnViewDate), new EventHandler(OnUpdateViewDate)).Tag = TimeSpan.Zero;
			cmdmgr.Add(CommandType.ViewDate1Day, "1 日以内のみを表示(&1)", new EventHandler(OnViewDate), new EventHandler(OnUpdateViewDate)).Tag = TimeSpan.FromDays(1);
			cmdmgr.Add(CommandType.ViewDate7Days, "7 日以内のみを表示(&7)", new EventHandler(OnViewDate), new EventHandler(OnUpdateViewDate)).Tag = TimeSpan.FromDays(7);
			// Each tag is a sort column name, compared with NewsItemView.SortColumnName.
			cmdmgr.Add(CommandType.ViewSortDate, "日付順に表示(&D)", new EventHandler(OnViewSort), new EventHandler(OnUpdateSort)).Tag = "date";
			cmdmgr.Add(CommandType.ViewSortTitle, "件名順に表示(&T)", new EventHandler(OnViewSort), new EventHandler(OnUpdateSort)).Tag = "title";
			cmdmgr.Add(CommandType.ViewSortSubject, "分類順に表示(&S)", new EventHandler(OnViewSort), new EventHandler(OnUpdateSort)).Tag = "subject";
			cmdmgr.Add(CommandType.GoChannelTreeView, "フォルダ一覧(&F)", ImageSyncFolder, new EventHandler(OnGoChannelTreeView), Shortcut.Ctrl1);
			cmdmgr.Add(CommandType.Options, "オプション(&O)...", new EventHandler(OnOptions));

			// The offline command and the preview pane's back and forward commands are created
			// elsewhere; here they only get image indices and are registered.
			cmdmgr.Add(WebConnection.OfflineCommand);
			NewsContentView view = NewsContentView;
			Command cmd = view.GoBackCommand;
			cmd.ImageIndex = ImageGoBack;
			cmdmgr.Add(cmd);
			cmd = view.GoForwardCommand;
			cmd.ImageIndex = ImageGoForward;
			cmdmgr.Add(cmd);
		}

		private Channel _SelectedChannel;
		public Channel SelectedChannel
		{
			get
			{
				return _SelectedChannel;
			}
			set
			{
				// Two Channel objects with the same Id count as the same channel. This avoids
				// refiltering, and keeps the item selection, when an equal channel is set again.
				// A selected channel whose row has gone is replaced without comparing it.
				if (SelectedChannel == value)
					return;

				// When the current channel's row is detached, its Id is not read at all.
				if (SelectedChannel != null && value != null && SelectedChannel.ChannelRow.RowState != DataRowState.Detached)
					if (SelectedChannel.Id == value.Id)
						return;

				_SelectedChannel = value;
				// A real change refilters the item view, flags the change for the next idle pass
				// and clears the news selection.
				NewsItemView.ApplyFilter(SelectedChannel);
				OnSelectedChannelChanged();
				if (HasSelectedNews)
					UnselectNews();
			}
		}

		/// <summary>
		/// Returns 0 when no channel is selected.
		/// </summary>
		public int SelectedChannelId
		{
			get
			{
				Channel c = SelectedChannel;
				if (c == null)
					return 0;

				return c.ChannelRow.ChannelId;
			}
		}

		/// <summary>
		/// True only during OnRenameChannel's synchronous event delivery; listeners read it to
		/// start editing the name.
		/// </summary>
		private bool fRenameChannel = false;
		public bool RenameChannel
		{
			get
			{
				return fRenameChannel;
			}
		}

		/// <summary>
		/// Starts as the shared empty array rather than null.
		/// </summary>
		private NewsDataSet.NewsRow[] _SelectedNewsRows = NewsItem.EmptyRows;
		public NewsDataSet.NewsRow[] SelectedNewsRows
		{
			get
			{
				return _SelectedNewsRows;
			}
			set
			{
				// Notification is skipped only when both the old and the new selection hold
				// exactly one row and it is the same row. A repeated multi-row selection still
				// raises a change.
				if (_SelectedNewsRows != null && value != null)
					if (_SelectedNewsRows.Length == 1
						&& value.Length == 1 && _SelectedNewsRows[0] == value[0])
						return;

				_SelectedNewsRows = value;
				OnSelectedNewsChanged();
			}
		}

		/// <summary>
		/// Walks the rows of the current view and keeps those whose ItemId is not among the
		/// selected ids. A row dropped from its table throws on ItemId and is skipped.
		/// </summary>
		public NewsDataSet.NewsRow[] NotSelectedNewsRows
		{
			get
			{
				Hashtable hashtable = SelectedNewsIdsAsHashtable;
				ArrayList results = new ArrayList();
				foreach (DataRowView dr in NewsItemView)
				{
					NewsDataSet.NewsRow news = (NewsDataSet.NewsRow)dr.Row;
					try
					{
						if (hashtable[news.ItemId] == null)
							results.Add(news);
					}
					catch (RowNotInTableException)
					{
					}
				}
				return (NewsDataSet.NewsRow[])results.ToArray(typeof(NewsDataSet.NewsRow));
			}
		}

		public int[] SelectedNewsIds
		{
			get
			{
				return NewsItem.GetId(SelectedNewsRows);
			}
		}

		public Hashtable SelectedNewsIdsAsHashtable
		{
			get
			{
				return NewsItem.GetIdAsHashtable(SelectedNewsRows);
			}
		}

		public bool HasSelectedNews
		{
			get
			{
				return SelectedNewsRows.Length > 0;
			}
		}

		public void SelectNews(NewsDataSet.NewsRow row, bool fSelect, bool fUnselectOthers)
		{
			SelectNews(new NewsDataSet.NewsRow[] { row }, fSelect, fUnselectOthers);
		}

		/// <summary>
		/// With fUnselectOthers set, the rows replace the selection when selecting; when
		/// unselecting, the whole selection is cleared whatever rows are passed. Otherwise rows are
		/// merged one by one, keeping order. For example, with [A,B] selected and rows [B,C],
		/// selecting gives [A,B,C] and unselecting gives [A].
		/// </summary>
		public void SelectNews(NewsDataSet.NewsRow[] rows, bool fSelect, bool fUnselectOthers)
		{
			if (fUnselectOthers)
			{
				if (fSelect && rows != null)
					SelectedNewsRows = rows;
				else
					SelectedNewsRows = NewsItem.EmptyRows;
				return;
			}

			ArrayList al = new ArrayList(SelectedNewsRows);
			foreach (NewsDataSet.NewsRow row in rows)
			{
				int index = al.IndexOf(row);
				if (fSelect)
				{
					if (index < 0)
						al.Add(row);
				}
				else
				{
					if (0 <= index)
						al.RemoveAt(index);
				}
			}
			// A new array is always assigned, so the setter flags a change unless the single-row
			// shortcut applies.
			SelectedNewsRows = (NewsDataSet.NewsRow[])al.ToArray(typeof(NewsDataSet.NewsRow));
		}

		public void UnselectNews()
		{
			SelectedNewsRows = NewsItem.EmptyRows;
		}

		/// <summary>
		/// Set by the UI. Along with FocusOnList, it decides whether Delete removes a channel or
		/// news rows.
		/// </summary>
		private bool _FocusOnChannel;
		public bool FocusOnChannel
		{
			get
			{
				return _FocusOnChannel;
			}
			set
			{
				_FocusOnChannel = value;
			}
		}

		private bool _FocusOnList;
		public bool FocusOnList
		{
			get
			{
				return _FocusOnList;
			}
			set
			{
				_FocusOnList = value;
			}
		}

		/// <summary>
		/// Kept private; outside code subscribes through DelayedChanged, so it receives only the
		/// batched, idle-time notices.
		/// </summary>
		private event CommandContextEventHandler Changed;
		public event CommandContextEventHandler DelayedChanged
		{
			add
			{
				Changed += value;
			}
			remove
			{
				Changed -= value;
			}
		}

		/// <summary>
		/// Collects change flags between idle passes; FireDelayedChangedEvent swaps it for a new
		/// instance.
		/// </summary>
		private CommandContextEventArgs _args = new CommandContextEventArgs();
		public void OnSelectedChannelChanged()
		{
			_args.SelectedChannelChanged = true;
		}

		private void OnSelectedNewsChanged()
		{
			_args.SelectedNewsChanged = true;
		}

		private void OnNewsItemChanged(object sender, EventArgs e)
		{
			_args.NewsItemChanged = true;
			_args.ViewItemChanged = true;
		}

		private void OnFilterOrSortChanged(object sender, EventArgs e)
		{
			_args.ViewItemChanged = true;
		}

		private void OnFlagsChanged(object sender, EventArgs e)
		{
			_args.FlagsChanged = true;
		}

		private void OnIdle(object sender, EventArgs e)
		{
			Form mf = MainForm;
			// While the main form is hidden or minimized, flags keep accumulating. They are
			// delivered together once the window is visible again. Mono raises Idle on the splash
			// screen's thread too; they are delivered only on the main form's thread.
			if (mf == null || mf.InvokeRequired || !mf.Visible || mf.WindowState == FormWindowState.Minimized)
				return;

			FireDelayedChangedEvent();
		}

		/// <summary>
		/// The pending args are swapped out before the event is raised. Flags set by handlers
		/// during the event therefore land in the new object and go out on the next pass instead of
		/// being lost.
		/// </summary>
		private void FireDelayedChangedEvent()
		{
			if (_args.HasAnyEvents)
			{
				CommandContextEventArgs e = _args;
				_args = new CommandContextEventArgs();
				if (Changed != null)
					Changed(this, e);
			}
		}

		private bool _IsExiting = false;
		/// <summary>
		/// True once File > Exit quits; the main window then closes instead of hiding.
		/// </summary>
		public bool IsExiting
		{
			get
			{
				return _IsExiting;
			}
		}

		/// <summary>
		/// Sets the flag before exiting so the main window closes instead of hiding.
		/// </summary>
		private void OnExit(object sender, EventArgs e)
		{
			_IsExiting = true;
			Application.Exit();
		}

		private void OnAddFolder(object sender, EventArgs e)
		{
			AddItem(ChannelType.Folder);
		}

		private void OnAddFilter(object sender, EventArgs e)
		{
			AddItem(ChannelType.Filter);
		}

		private void OnAddSource(object sender, EventArgs e)
		{
			AddItem(ChannelType.Uri);
		}

		/// <summary>
		/// Folders and filters go under the selected channel when it accepts that type, otherwise
		/// under the root. They get a default "new …" name and the rename prompt opens right away.
		/// URI channels are always created under the root through the property dialog and start
		/// updating at once if subscribed. A null result from either creation path stops quietly.
		/// </summary>
		private void AddItem(ChannelType type)
		{
			try
			{
				switch (type)
				{
					case ChannelType.Folder:
					case ChannelType.Filter:
						{
							Channel parent = SelectedChannel;
							if (parent == null || !parent.CanAdd(type))
								parent = News.RootChannel;
							string name = "新しい" + Channel.GetChannelTypeName(type);
							Channel c = parent.AddChild(type, name);
							if (c == null)
								return;
							SelectedChannel = c;
							OnRenameChannel(this, EventArgs.Empty);
						}
						break;

					case ChannelType.Uri:
						{
							Channel c = ChannelPropertyForm.AddChild(Owner, News.RootChannel);
							if (c == null)
								return;
							SelectedChannel = c;
							if (c.IsSubscribed)
								c.BeginUpdate(false);
						}
						break;

					default:
						throw new NotSupportedException(type.ToString());
				}
			}
			catch (RowNotInTableException err)
			{
				OnRowNotInRowError(err);
			}
		}

		/// <summary>
		/// Raises the change event immediately instead of waiting for idle, while RenameChannel is
		/// true. The finally clears the flag, so only listeners called during this call see it set.
		/// Any other pending flags are delivered in the same event.
		/// </summary>
		private void OnRenameChannel(object sender, EventArgs e)
		{
			try
			{
				fRenameChannel = true;
				OnSelectedChannelChanged();
				FireDelayedChangedEvent();
			}
			catch (RowNotInTableException err)
			{
				OnRowNotInRowError(err);
			}
			finally
			{
				fRenameChannel = false;
			}
		}

		private void OnUpdate(object sender, EventArgs e)
		{
			try
			{
				if (SelectedChannel != null)
					SelectedChannel.BeginUpdate(false);
			}
			catch (RowNotInTableException err)
			{
				OnRowNotInRowError(err);
			}
		}

		private void OnUpdateAll(object sender, EventArgs e)
		{
			News.RootChannel.BeginUpdate(false);
		}

		private object BeforeUpdateSyncRoot = new object();
		/// <summary>
		/// Monitor.TryEnter does not wait: while another thread holds the lock, this update is
		/// cancelled. Ping failures are ignored, so the update still goes ahead.
		/// </summary>
		private void OnBeforeUpdate(object sender, CancelEventArgs e)
		{
			if (!Monitor.TryEnter(BeforeUpdateSyncRoot))
			{
				e.Cancel = true;
				return;
			}
			try
			{
				try
				{
					WebConnection.Ping(MainForm);
				}
				catch (Exception)
				{
				}
			}
			finally
			{
				Monitor.Exit(BeforeUpdateSyncRoot);
			}
		}

		private void OnSubscribe(object sender, EventArgs e)
		{
			OnSubscribe(true);
		}

		private void OnUnsubscribe(object sender, EventArgs e)
		{
			OnSubscribe(false);
		}

		/// <summary>
		/// Subscribing a channel that has a URL first looks for subscribed channels with the same
		/// URL. If any exist, a dialog that defaults to No lists them with their folder paths. Yes
		/// unsubscribes them and then subscribes this channel. No selects the first existing one
		/// and stops. Cancel stops. Unsubscribing skips all of this.
		/// </summary>
		private void OnSubscribe(bool fSubscribe)
		{
			Channel c = SelectedChannel;
			if (c == null)
				return;

			try
			{
				if (fSubscribe)
				{
					if (c.HasUri)
					{
						ArrayList adds = new ArrayList();
						Channel[] subscribed = News.RootChannel.FindByNameOrUrl(null, c.Url, false);
						foreach (Channel cs in subscribed)
						{
							if (cs.IsSubscribed)
							{
								adds.Add(cs);
							}
						}

						if (adds.Count > 0)
						{
							StringBuilder sb = new StringBuilder();
							sb.Append("同じ URL を別のフォルダで既に購読中です。\r\n\r\n");
							foreach (Channel cs in adds)
							{
								sb.Append(cs.Name);
								Channel ps = cs.Parent;
								if (ps != null)
								{
									sb.Append(" - ");
									sb.Append(ps.FullPath);
								}
								sb.Append(Environment.NewLine);
							}
							sb.Append("\r\n現在購読中のニュースを購読中止してから購読しますか?\r\n\r\n[いいえ] をクリックすると購読中のニュースを表示します。");
							DialogResult d = MessageBox.Show(
								MainForm,
								sb.ToString(),
								"購読",
								MessageBoxButtons.YesNoCancel,
								MessageBoxIcon.Question,
								MessageBoxDefaultButton.Button2);
							switch (d)
							{
								case DialogResult.Yes:
									foreach (Channel cs in adds)
										cs.Subscribe(false);
									break;

								case DialogResult.No:
									SelectedChannel = (Channel)adds[0];
									return;

								case DialogResult.Cancel:
									return;
							}
						}
					}
				}

				c.Subscribe(fSubscribe);
				// A newly subscribed channel is fetched at once.
				if (fSubscribe)
					c.BeginUpdate(false);
			}
			catch (RowNotInTableException err)
			{
				OnRowNotInRowError(err);
			}
		}

		private void OnChannelProperty(object sender, EventArgs e)
		{
			if (SelectedChannel == null)
				return;

			try
			{
				ChannelPropertyForm.ShowProperty(Owner, SelectedChannel);
			}
			catch (RowNotInTableException err)
			{
				OnRowNotInRowError(err);
			}
		}

		/// <summary>
		/// Needs a selected channel for these commands; Properties also needs a URI channel. The
		/// group's other commands are not touched here.
		/// </summary>
		public void OnUpdateChannelCommands(object sender, EventArgs e)
		{
			global::Solveto.Windows.Forms.CommandManager cmdmgr = CommandManager;
			Channel c = SelectedChannel;
			try
			{
				cmdmgr[CommandType.Subscribe].Enabled = c != null;
				cmdmgr[CommandType.Unsubscribe].Enabled = c != null;
				cmdmgr[CommandType.UpdateChannel].Enabled = c != null;
				cmdmgr[CommandType.ChannelProperty].Enabled = c != null && c.IsUri;
				cmdmgr[CommandType.ExportChannelList].Enabled = c != null;
			}
			catch (RowNotInTableException err)
			{
				OnRowNotInRowError(err);
			}
		}

		private void OnExportChannelList(object sender, EventArgs e)
		{
			ExportChannelList(News.RootChannel, true);
		}

		private void OnExportOpml(object sender, EventArgs e)
		{
			ExportChannelList(News.RootChannel, false);
		}

		private void OnExportSelectedChannelList(object sender, EventArgs e)
		{
			ExportChannelList(SelectedChannel, true);
		}
		
		private void OnExportSelectedOpml(object sender, EventArgs e)
		{
			ExportChannelList(SelectedChannel, false);
		}

		/// <summary>
		/// fOriginal is true for the folder-structure exports and false for OPML. With the hidden
		/// key held, the export string goes to the clipboard instead of to a file. A null channel,
		/// meaning nothing is selected, does nothing.
		/// </summary>
		private void ExportChannelList(Channel channel, bool fOriginal)
		{
			if (channel == null)
				return;

			try
			{
				if (ObvaDex.Application2.IsHiddenKeyPressed)
				{
					Clipboard.SetDataObject(channel.GetExportString(fOriginal));
				}
				else
				{
					using (SaveFileDialog dlg = new SaveFileDialog())
					{
						dlg.Filter = "OPML (*.xml;*.opml)|*.xml;*.opml|すべてのファイル (*.*)|*.*";
						dlg.DefaultExt = ".xml";
						if (dlg.ShowDialog(MainForm) != DialogResult.OK)
							return;

						channel.Export(dlg.FileName, fOriginal);
					}
				}
			}
			catch (RowNotInTableException err)
			{
				OnRowNotInRowError(err);
			}
		}

		/// <summary>
		/// The data changed under an operation. The selection falls back to the root before this
		/// is reported, so the stale channel is dropped and the box's idle passes don't report it
		/// again.
		/// </summary>
		public void OnRowNotInRowError(RowNotInTableException err)
		{
			// MainForm is read before the selection changes and becomes the owner of the error
			// box.
			Form mf = MainForm;
			SelectedChannel = News.RootChannel;
			Application2.ShowError(
				mf,
				"データに変更があったため処理を完了できませんでした。\r\n\r\n再度実行してみてください。",
				err);
		}

		/// <summary>
		/// For a channel, the new selection is chosen before deleting: the first sibling with a
		/// different Id, otherwise the parent. For example, with siblings [A,B,C] deleting A
		/// selects B, deleting B selects A, and an only child selects its parent. For news rows,
		/// the selection is cleared before the rows are deleted.
		/// </summary>
		private void OnDelete(object sender, EventArgs e)
		{
			if (FocusOnChannel)
			{
				Channel c = SelectedChannel;
				Channel p = c.Parent;
				foreach (Channel cc in p.ChildChannels)
				{
					if (cc.Id != c.Id)
					{
						p = cc;
						break;
					}
				}
				SelectedChannel = p;
				c.Delete();
			}
			else if (FocusOnList)
			{
				NewsDataSet.NewsRow[] rows = SelectedNewsRows;
				UnselectNews();
				NewsItem.Delete(rows);
			}
		}

		private void OnUpdateEditCommands(object sender, EventArgs e)
		{
			global::Solveto.Windows.Forms.CommandManager cmdmgr = CommandManager;
			// Delete is enabled for news when the list has focus and rows are selected, or for a
			// channel when the tree has focus and the channel reports CanDelete.
			bool fCanDeleteNews = FocusOnList && HasSelectedNews;
			Channel c = SelectedChannel;
			try
			{
				bool fCanDeleteChannel = (FocusOnChannel && c != null);
				cmdmgr[CommandType.Delete].Enabled = fCanDeleteNews
					|| fCanDeleteChannel && c != null && c.CanDelete;
			}
			catch (RowNotInTableException err)
			{
				OnRowNotInRowError(err);
			}
		}

		private void OnSelectAll(object sender, EventArgs e)
		{
			SelectedNewsRows = NewsItemView.SelectNewsRow();
			News.OnNewsItemChanged();
		}

		private void OnMarkRead(object sender, EventArgs e)
		{
			NewsItem.MarkRead(SelectedNewsRows, true);
		}

		private void OnMarkUnread(object sender, EventArgs e)
		{
			NewsItem.MarkRead(SelectedNewsRows, false);
		}

		/// <summary>
		/// Marks every row in the current view as read, not only the selected ones.
		/// </summary>
		private void OnMarkReadAll(object sender, EventArgs e)
		{
			DataRow[] rows = NewsItemView.SelectRow();
			NewsItem.MarkRead(rows, true);
		}
		
		private void OnMarkReadUnselected(object sender, EventArgs e)
		{
			NewsDataSet.NewsRow[] rows = NotSelectedNewsRows;
			NewsItem.MarkRead(rows, true);
		}
		
		/// <summary>
		/// Acts as a toggle. If every selected row is already marked for later, the mark is
		/// cleared; otherwise all of them get it. For example, one later row and one unmarked row
		/// become two later rows.
		/// </summary>
		private void OnMarkLater(object sender, EventArgs e)
		{
			NewsDataSet.NewsRow[] rows = SelectedNewsRows;
			NewsItem.MarkLater(rows, !NewsItem.IsAllLater(rows));
		}

		/// <summary>
		/// Treats the first selected row as the current one. The next row is looked up before the
		/// current row may be marked read. At the end of the list it returns false and leaves the
		/// selection alone, although the current row may already be marked read. With nothing
		/// selected it selects the view's first row, or returns false when the view is empty.
		/// </summary>
		public bool MoveToNext()
		{
			NewsItemView items = NewsItemView;
			NewsDataSet.NewsRow[] rows = SelectedNewsRows;
			if (rows.Length > 0)
			{
				NewsDataSet.NewsRow current = rows[0];
				NewsDataSet.NewsRow next = items.GetNextNewsItem(current);
				if (News.UserOptions.IsMarkReadOnNextMessage)
				{
					NewsItem.MarkRead(current, true);
				}
				if (next != null)
				{
					SelectNews(next, true, true);
					return true;
				}
			}
			else if (items.Count > 0)
			{
				// 最初
				NewsDataSet.NewsRow first = (NewsDataSet.NewsRow)items[0].Row;
				SelectNews(first, true, true);
				return true;
			}
			return false;
		}

		private void OnUpdateNewsCommands(object sender, EventArgs e)
		{
			global::Solveto.Windows.Forms.CommandManager cmdmgr = CommandManager;
			bool f = HasSelectedNews;
			cmdmgr[CommandType.MarkRead].Enabled = f;
			cmdmgr[CommandType.MarkUnread].Enabled = f;
			cmdmgr[CommandType.MarkLater].Enabled = f;
			// The later check mark is updated only while rows are selected; otherwise it keeps its
			// previous state.
			if (f)
			{
				cmdmgr[CommandType.MarkLater].Checked = NewsItem.IsAllLater(SelectedNewsRows);
			}
		}

		private void OnWebView(object sender, EventArgs e)
		{
			News.UserOptions.IsListView = !News.UserOptions.IsListView;
		}

		private void OnFilterByItemState(object sender, EventArgs e)
		{
			// Click handlers receive the menu or toolbar control as sender, and FromControl maps
			// it back to the Command that carries the Tag. Update handlers receive the Command
			// itself.
			Command cmd = CommandManager.FromControl(sender);
			NewsItemView items = NewsItemView;
			items.ItemViewState = (NewsItemView.ItemViewStateValues)cmd.Tag;
			items.ApplyFilter();
		}

		private void OnUpdateFilterByItemState(object sender, EventArgs e)
		{
			Command cmd = (Command)sender;
			NewsItemView items = NewsItemView;
			cmd.RadioChecked = items.ItemViewState == (NewsItemView.ItemViewStateValues)cmd.Tag;
		}

		private void OnViewDate(object sender, EventArgs e)
		{
			Command cmd = CommandManager.FromControl(sender);
			TimeSpan ts = (TimeSpan)cmd.Tag;
			NewsItemView items = NewsItemView;
			// Choosing the span that is already active turns the date filter off. For example,
			// picking "7 days" while 7 days is active sets Zero. Picking "all" while already at
			// Zero does nothing.
			if (items.FilterTimeSpan == ts)
			{
				if (ts == TimeSpan.Zero)
					return;

				ts = TimeSpan.Zero;
			}
			items.FilterTimeSpan = ts;
			items.ApplyFilter();
		}

		private void OnUpdateViewDate(object sender, EventArgs e)
		{
			Command cmd = (Command)sender;
			NewsItemView items = NewsItemView;
			cmd.RadioChecked = items.FilterTimeSpan == (TimeSpan)cmd.Tag;
		}

		private void OnUpdateViewCommands(object sender, EventArgs e)
		{
			global::Solveto.Windows.Forms.CommandManager cmdmgr = CommandManager;
			cmdmgr[CommandType.WebView].Checked = !News.UserOptions.IsListView;
		}

		/// <summary>
		/// Passes the column name on to NewsItemView, which chooses the new sort.
		/// </summary>
		private void OnViewSort(object sender, EventArgs e)
		{
			Command cmd = CommandManager.FromControl(sender);
			string name = (string)cmd.Tag;
			NewsItemView.OnSortClicked(name);
		}

		private void OnUpdateSort(object sender, EventArgs e)
		{
			Command cmd = (Command)sender;
			NewsItemView items = NewsItemView;
			cmd.RadioChecked = items.SortColumnName == (string)cmd.Tag;
		}

		private void OnGoChannelTreeView(object sender, EventArgs e)
		{
			NewsMainForm.GoChannelTreeView();
		}

		/// <summary>
		/// Shown modally over the main form and disposed when closed.
		/// </summary>
		private void OnOptions(object sender, EventArgs e)
		{
			using (OptionsForm form = new OptionsForm())
			{
				form.ShowDialog(MainForm);
			}
		}
	}
}
