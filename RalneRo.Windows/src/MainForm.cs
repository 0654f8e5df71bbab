/*
 * Builds the main window of a news reader: a channel tree on the left, a view panel with a
 * preview, an address box inside the toolbar and a three-panel status bar. The constructor that
 * takes a CommandContext stores the shared context, applies the product name and icon, and gives
 * the news updater its progress bar. OnLoad then sets library defaults and the help menu by OEM
 * type, hands the context to both panels, fills the menus and toolbar from the context's
 * CommandManager, and checks the mail server. Closing hides the window to the tray unless the
 * session ends or an exit is requested, and space and escape are handled for the whole form.
 */
namespace RalneRo.Windows
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Data;
	using System.Windows.Forms;
	using Solveto;
	using Solveto.Net;
	using Solveto.Web;
	using Solveto.Web.Services;
	using Solveto.Web.Services.Corp;
	using ObvaDex;
	using RalneRo.Core;

	/// <summary>
	/// Flags sent with CommandContext.DelayedChanged saying which parts of the context changed; all
	/// start false, and HasAnyEvents is true when at least one is set.
	/// </summary>
	public class CommandContextEventArgs: EventArgs
	{
		public bool NewsItemChanged;
		public bool ViewItemChanged;
		public bool SelectedChannelChanged;
		public bool SelectedNewsChanged;
		public bool FlagsChanged;

		public CommandContextEventArgs()
		{
			Reset();
		}

		/// <summary>
		/// Clears every flag so one instance can be reused for the next batch of changes.
		/// </summary>
		public void Reset()
		{
			NewsItemChanged = ViewItemChanged = SelectedChannelChanged = SelectedNewsChanged = FlagsChanged = false;
		}

		public bool HasAnyEvents
		{
			get
			{
				return NewsItemChanged || ViewItemChanged
					|| SelectedChannelChanged || SelectedNewsChanged || FlagsChanged;
			}
		}
	}

	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu MainMenu;
		private System.Windows.Forms.ToolBar ToolBar;
		private System.Windows.Forms.StatusBar StatusBar;
		public ViewPanel ViewPanel;
		private ChannelPanel ChannelPanel;
		private System.Windows.Forms.Splitter LeftSplitter;
		private Solveto.Windows.Forms.SafeProgressBar ThreadProgressBar;
		private System.Windows.Forms.MenuItem FileMenu;
		private System.Windows.Forms.MenuItem EditMenu;
		private System.Windows.Forms.MenuItem ViewMenu;
		private System.Windows.Forms.StatusBarPanel StatusBarPanelForBrowser;
		private System.Windows.Forms.StatusBarPanel StatusBarPanelForList;
		private System.Windows.Forms.StatusBarPanel StatusBarPanelForThreads;
		private System.Windows.Forms.MenuItem ToolMenu;
		private System.Windows.Forms.NotifyIcon NotifyIcon;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox AddressTextBox;
		private System.Windows.Forms.Label AddressLabel;
		private ObvaDex.FormStateSaver FormStateSaver;
		private System.Windows.Forms.MenuItem HelpMenu;
		/// <summary>
		/// Receives every window message through WndProc; OnClosing reads its IsEnding to tell a
		/// system session end from a user close.
		/// </summary>
		private Solveto.Windows.Forms.SessionState SessionState = new Solveto.Windows.Forms.SessionState();
		/// <summary>
		/// Only the constructor taking a context assigns this; the parameterless constructor leaves
		/// it null.
		/// </summary>
		public readonly CommandContext CommandContext;

		#region 体験版

		/// <summary>
		/// Handed to ObvaDex.Register.ExpiredMessage in InitializeObvaDex.
		/// </summary>
		public const string ExpiredMessage =
			"体験版のご利用期限を過ぎました。ご購入いただくまで、以下の機能はご利用いただけません。\r\n"
			+ "・オフライン用にページを取得する機能\r\n"
			+ "・キーワードで記事をフィルターする機能\r\n"
			+ "・フォルダー内の記事を一覧する機能\r\n"
			+ "・メール連携機能、自動既読設定機能\r\n"
			+ "・保存できる記事の数は 1,000 になります\r\n"
			+ "上記以外の機能はそのままお使いいただくことができます。";

		#endregion

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.ViewPanel.Preview.AddressBarTextBox = AddressTextBox;
			// Entering the channel tree makes the news item list visible.
			this.ChannelPanel.TreeView.Enter += ViewPanel.EnsureNewsItemListIsVisible;
		}

		/// <summary>
		/// The context must be stored before InitializeOem reads ProductIcon and before the News
		/// property, which reads CommandContext.News, is used for the progress bar.
		/// </summary>
		public MainForm(CommandContext ctx): this()
		{
			if ( ctx == null ) throw new ArgumentNullException("CommandContext");
			CommandContext = ctx;

			InitializeOem();

			if ( ctx.News == null ) throw new ArgumentNullException("News");
			News.Updater.SafeProgressBar = ThreadProgressBar;
		}

		/// <summary>
		/// OnLoadOem runs first so the library defaults and FormStateSaver exist before commands
		/// are built; OnViewItemChanged is called once so the count text shows before the first
		/// delayed change arrives; base.OnLoad comes last so Load handlers see a wired form.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			OnLoadOem();

			this.ViewPanel.CommandContext = this.ChannelPanel.CommandContext = this.CommandContext;
			InitializeCommand();

			this.ViewPanel.Preview.StatusTextChanged += OnHtmlStatusTextChanged;

			CommandContext.DelayedChanged += OnDelayedChanged;
			OnViewItemChanged();

			StartPop3Server(this, News);

			base.OnLoad (e);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Any exception from CheckPop3Server is shown as an error dialog instead of propagating,
		/// so loading goes on.
		/// </summary>
		public static void StartPop3Server(IWin32Window owner, RalneRo.Core.News news)
		{
			try
			{ 
				news.CheckPop3Server();
			}
			catch (Exception ex)
			{
				ObvaDex.Application2.ShowError(owner, "メールサーバーを開始できませんでした。", ex);
			}
		}

		// 以下、階層に依存しない部分


		#region OEM別処理

		/// <summary>
		/// OEM特有の必要で特例的な処理
		/// </summary>
		private void InitializeOem()
		{
			// Runs in the constructor and replaces the designer's title and icons with the
			// product's display name and the context's icon.
			CommandContext ctx = this.CommandContext;

			//通知領域・タイトルバー
			this.Text = ProductInfo.DisplayName;
			Icon = ctx.ProductIcon;
			NotifyIcon.Text = ProductInfo.DisplayName;
			NotifyIcon.Icon = ctx.ProductIcon;
		}

		private void OnLoadOem()
		{
			InitializeObvaDex();

			//メニュー・ヘルプ追加時の処理
			switch ( ProductInfo.OemType )
			{
				case OemType.None:
				// Unknown OEM types fall back to the standard help menu.
				default:
					ObvaDex.Register.AddHelpMenuItems(MainMenu, false);
					break;
				case OemType.Elbelia:
					AddHelpMenuItem(new MenuItem("ヘルプ(&H)", OnHelp, Shortcut.F1));
					AddHelpAbout();
					break;
			}

		}

		/// <summary>
		/// FormStateSaver is created here, during OnLoad, so ShowAndActivate and OnClosing rely on
		/// OnLoad having run.
		/// </summary>
		private void InitializeObvaDex()
		{
			ObvaDex.BusyState.DefaultOwner = this;
			ObvaDex.Application2.UserAppDataRegistryFormat = "\\{0}.{1}.{2}";
			Solveto.Net.DefaultProxy.Load();

			//体験版について
			ObvaDex.Register.TrialExpireIn = TimeSpan.FromDays(14);
			ObvaDex.Register.AllowTrial(Application2.ProductVersion, TimeSpan.FromDays(7));
			ObvaDex.Register.ExpiredMessage = ExpiredMessage;

			//ライセンスキーオフライン
			ObvaDex.OfflineKey.AllowOfflineKey = true;

			//フォーム設定初期化
			FormStateSaver = new FormStateSaver(this);
		}

		//ヘルプメニュー
		private void AddHelpAbout()
		{
			AddHelpMenuItem(new MenuItem(ProductInfo.DisplayName + " について", OnAbout));
		}
		/// <summary>
		/// The help menu is created on the first call and appended after the designer's four menus,
		/// so it sits last; later items go under it.
		/// </summary>
		private void AddHelpMenuItem(MenuItem item)
		{
			if ( HelpMenu == null )
			{
				HelpMenu = new MenuItem("ヘルプ(&H)");
				MainMenu.MenuItems.Add(HelpMenu);
			}
			HelpMenu.MenuItems.Add(item);
		}
		private void OnHelp(object sender, EventArgs e)
		{
			switch ( ProductInfo.OemType )
			{
				case OemType.None:
					// The standard edition takes no action here; its help items are added by the library.
					break;
				case OemType.Elbelia:
					GoToWeb("Manual/index.htm");
					break;
			}
		}

		private void GoToWeb(string url)
		{
			if ( url == null || url.Length == 0 ) return;

			Uri exeUri = new Uri(typeof(MainForm).Assembly.CodeBase, true);

			Uri uri = new Uri(exeUri, url, true);

			Redir.GoToWeb(uri.AbsoluteUri);
		}

		private void OnAbout(object sender, EventArgs e)
		{
			using ( var form = new Solveto.Windows.Forms.AboutForm() )
			{
				form.ProductDisplayName = ProductInfo.DisplayName;

				System.Drawing.Icon icon = this.CommandContext.ProductIcon;
				form.ProductIcon = icon.ToBitmap();

				form.ProductDisplayVersionString = form.ProductDisplayVersion.ToString(3);
				form.ShowDialog(this);
			}
		}
		#endregion


		#region プロパティ

		public RalneRo.Core.News News
		{
			get { return this.CommandContext.News; }
		}

		public NewsContentView NewsContentView
		{
			get { return this.ViewPanel.Preview; }
		}

		#endregion

		#region フォームのデザイン
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.MainMenu = new System.Windows.Forms.MainMenu();
			this.FileMenu = new System.Windows.Forms.MenuItem();
			this.EditMenu = new System.Windows.Forms.MenuItem();
			this.ViewMenu = new System.Windows.Forms.MenuItem();
			this.ToolMenu = new System.Windows.Forms.MenuItem();
			this.ToolBar = new System.Windows.Forms.ToolBar();
			this.StatusBar = new System.Windows.Forms.StatusBar();
			this.StatusBarPanelForBrowser = new System.Windows.Forms.StatusBarPanel();
			this.StatusBarPanelForList = new System.Windows.Forms.StatusBarPanel();
			this.StatusBarPanelForThreads = new System.Windows.Forms.StatusBarPanel();
			this.ViewPanel = new RalneRo.Windows.ViewPanel();
			this.ChannelPanel = new RalneRo.Windows.ChannelPanel();
			this.LeftSplitter = new System.Windows.Forms.Splitter();
			this.ThreadProgressBar = new Solveto.Windows.Forms.SafeProgressBar();
			this.NotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.AddressTextBox = new System.Windows.Forms.TextBox();
			this.AddressLabel = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.StatusBarPanelForBrowser)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StatusBarPanelForList)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StatusBarPanelForThreads)).BeginInit();
			this.SuspendLayout();
			// 
			// MainMenu
			// 
			this.MainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.FileMenu,
																					 this.EditMenu,
																					 this.ViewMenu,
																					 this.ToolMenu});
			// 
			// FileMenu
			// 
			this.FileMenu.Index = 0;
			this.FileMenu.Text = "ファイル(&F)";
			// 
			// EditMenu
			// 
			this.EditMenu.Index = 1;
			this.EditMenu.Text = "編集(&E)";
			// 
			// ViewMenu
			// 
			this.ViewMenu.Index = 2;
			this.ViewMenu.Text = "表示(&V)";
			// 
			// ToolMenu
			// 
			this.ToolMenu.Index = 3;
			this.ToolMenu.Text = "ツール(&T)";
			// 
			// ToolBar
			// 
			this.ToolBar.DropDownArrows = true;
			this.ToolBar.Location = new System.Drawing.Point(0, 0);
			this.ToolBar.Name = "ToolBar";
			this.ToolBar.ShowToolTips = true;
			this.ToolBar.Size = new System.Drawing.Size(632, 42);
			this.ToolBar.TabIndex = 0;
			// 
			// StatusBar
			// 
			this.StatusBar.Location = new System.Drawing.Point(0, 411);
			this.StatusBar.Name = "StatusBar";
			this.StatusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																						 this.StatusBarPanelForBrowser,
																						 this.StatusBarPanelForList,
																						 this.StatusBarPanelForThreads});
			this.StatusBar.ShowPanels = true;
			this.StatusBar.Size = new System.Drawing.Size(632, 22);
			this.StatusBar.TabIndex = 7;
			// 
			// StatusBarPanelForBrowser
			// 
			this.StatusBarPanelForBrowser.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.StatusBarPanelForBrowser.Width = 496;
			// 
			// StatusBarPanelForList
			// 
			this.StatusBarPanelForList.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this.StatusBarPanelForList.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.StatusBarPanelForList.MinWidth = 0;
			this.StatusBarPanelForList.Width = 10;
			// 
			// StatusBarPanelForThreads
			// 
			this.StatusBarPanelForThreads.MinWidth = 110;
			this.StatusBarPanelForThreads.Width = 110;
			// 
			// ViewPanel
			// 
			this.ViewPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ViewPanel.IsWebView = true;
			this.ViewPanel.Location = new System.Drawing.Point(200, 42);
			this.ViewPanel.Name = "ViewPanel";
			this.ViewPanel.Size = new System.Drawing.Size(432, 369);
			this.ViewPanel.TabIndex = 5;
			// 
			// ChannelPanel
			// 
			this.ChannelPanel.Dock = System.Windows.Forms.DockStyle.Left;
			this.ChannelPanel.Location = new System.Drawing.Point(0, 42);
			this.ChannelPanel.Name = "ChannelPanel";
			this.ChannelPanel.Size = new System.Drawing.Size(200, 369);
			this.ChannelPanel.TabIndex = 3;
			// 
			// LeftSplitter
			// 
			this.LeftSplitter.Location = new System.Drawing.Point(200, 42);
			this.LeftSplitter.Name = "LeftSplitter";
			this.LeftSplitter.Size = new System.Drawing.Size(3, 369);
			this.LeftSplitter.TabIndex = 4;
			this.LeftSplitter.TabStop = false;
			// 
			// ThreadProgressBar
			// 
			this.ThreadProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.ThreadProgressBar.Location = new System.Drawing.Point(512, 416);
			this.ThreadProgressBar.Name = "ThreadProgressBar";
			this.ThreadProgressBar.Size = new System.Drawing.Size(100, 14);
			this.ThreadProgressBar.TabIndex = 8;
			this.ThreadProgressBar.Visible = false;
			// 
			// NotifyIcon
			// 
			this.NotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("NotifyIcon.Icon")));
			this.NotifyIcon.Text = "RalneRo";
			this.NotifyIcon.Click += new System.EventHandler(this.OnNotifyIconClick);
			// 
			// AddressTextBox
			// 
			this.AddressTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Top)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.AddressTextBox.Location = new System.Drawing.Point(348, 6);
			this.AddressTextBox.Name = "AddressTextBox";
			this.AddressTextBox.Size = new System.Drawing.Size(296, 19);
			this.AddressTextBox.TabIndex = 2;
			this.AddressTextBox.Text = "";
			// 
			// AddressLabel
			// 
			this.AddressLabel.Location = new System.Drawing.Point(284, 8);
			this.AddressLabel.Name = "AddressLabel";
			this.AddressLabel.Size = new System.Drawing.Size(64, 16);
			this.AddressLabel.TabIndex = 1;
			this.AddressLabel.Text = "アドレス(&D) :";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(632, 433);
			this.Controls.Add(this.AddressLabel);
			this.Controls.Add(this.AddressTextBox);
			this.Controls.Add(this.ThreadProgressBar);
			this.Controls.Add(this.LeftSplitter);
			this.Controls.Add(this.ViewPanel);
			this.Controls.Add(this.ChannelPanel);
			this.Controls.Add(this.ToolBar);
			this.Controls.Add(this.StatusBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.Menu = this.MainMenu;
			this.Name = "MainForm";
			this.Text = "RalneRo";
			((System.ComponentModel.ISupportInitialize)(this.StatusBarPanelForBrowser)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.StatusBarPanelForList)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.StatusBarPanelForThreads)).EndInit();
			this.ResumeLayout(false);

		}



		#endregion

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			// The tray icon's window is made only once the first show has closed the splash: under
			// Mono the splash thread's message loop also handles this thread's windows.
			if ( Visible ) NotifyIcon.Visible = true;
		}

		private void OnNotifyIconClick(object sender, System.EventArgs e)
		{
			ShowAndActivate();
		}

		public void ShowAndActivate()
		{
			FormStateSaver.Activate();
		}

		/// <summary>
		/// Shows the browser's status text in the first panel, which springs to fill the spare
		/// width.
		/// </summary>
		private void OnHtmlStatusTextChanged(object sender, Solveto.Html.HtmlEventArgs e)
		{
			StatusBarPanelForBrowser.Text = e.Text;
		}

		/// <summary>
		/// Only ViewItemChanged is acted on here; the other flags are ignored by the form.
		/// </summary>
		private void OnDelayedChanged(object sender, CommandContextEventArgs e)
		{
			if ( e.ViewItemChanged ) OnViewItemChanged();
		}

		private void OnViewItemChanged()
		{
			StatusBarPanelForList.Text = News.NewsItemView.CountText;
		}
		
		protected override void OnClosing(CancelEventArgs e)
		{
			// Unless the session is ending or File > Exit quits, closing only minimizes and hides
			// to the tray and cancels the close, so the window can come back from the tray icon.
			if ( !SessionState.IsEnding && !this.CommandContext.IsExiting )
			{
				WindowState = FormWindowState.Minimized;
				this.Hide();
				e.Cancel = true;

				// The data is saved on each hide, since the application keeps running in the tray.
				this.CommandContext.SaveFile();
			}
			else
			{
				// Mono's Application.Exit closes the form without Closed, where the position
				// would otherwise be saved, and without disposing it, so the tray icon goes here.
				FormStateSaver.Save();
				NotifyIcon.Dispose();
			}
			// Closing handlers still run and see Cancel when the window was only hidden.
			base.OnClosing(e);
		}



		protected override void WndProc(ref Message m)
		{
			// The session state sees each message before the base handling, so it can note a
			// session end before the resulting close arrives.
			SessionState.WndProc(ref m);
			base.WndProc (ref m);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			// KeyPreview is set in InitializeComponent, so the form sees key presses before the
			// focused control; a handled key does not reach it.
			if ( HandleGlobalKey(e.KeyChar) ) e.Handled = true;

			base.OnKeyPress (e);
		}


		/// <summary>
		/// Returns true when the key is consumed. Space, ASCII or full-width, scrolls the view to
		/// the next part, and when ScrollToNext returns false the tree moves to the next node;
		/// escape calls Preview.Stop. Every other key returns false.
		/// </summary>
		public bool HandleGlobalKey(char ch)
		{
			switch ( ch )
			{
				case ' ':
				case '　':
			
					//URI入力ボックスやページ記事の INPUT には、SPACE を通常入力にする
					TreeNode renaming = this.ChannelPanel.TreeView.SelectedNode;
					// Space is left as typed input when the address box has focus or a tree node
					// is being renamed.
					if ( AddressTextBox.Focused || (renaming != null && renaming.IsEditing) )
					{
						return false;
					}
					try
					{
						mshtml.IHTMLElement activeElement = this.ViewPanel.Preview.HtmlDocument.IHTMLDocument2.activeElement;
						if ( activeElement != null )
						{
							string tagName = activeElement.tagName;
							// Tag names are compared case-insensitively, so "input" and "INPUT"
							// both keep space as typed text in page forms.
							if ( string.Compare(tagName, "INPUT", true) == 0 || string.Compare(tagName, "TEXTAREA", true) == 0 ) 
							{
								return false;
							}
						}
					}
					catch (Exception)
					{
					}

					if ( !this.ViewPanel.ScrollToNext() )
					{
						this.ChannelPanel.TreeView.MoveToNextNode();
					}
					return true;
				
				case '\x1b':
					this.ViewPanel.Preview.Stop();
					return true;
			}

			return false;
		}
		
		public void GoChannelTreeView()
		{
			this.ChannelPanel.Focus();
			this.ViewPanel.EnsureNewsItemListIsVisible(this, EventArgs.Empty);
		}

		/// <summary>
		/// Menus and toolbar are filled from the shared CommandManager, with the "-" strings
		/// marking breaks between groups; the image list is set before the toolbar buttons are
		/// added.
		/// </summary>
		private void InitializeCommand()
		{
			Solveto.Windows.Forms.CommandManager cm = this.CommandContext.CommandManager;
			cm.AddTo(FileMenu,
				CommandType.AddFolder,
				CommandType.AddURI,
				CommandType.AddFilter,
				"-",
				CommandType.Rename,
				"-",
				CommandType.Subscribe,
				CommandType.Unsubscribe,
				"-",
				CommandType.ExportChannelList,
				CommandType.ExportOpml,					
				"-",
				CommandType.ChannelProperty,
				WebConnection.OfflineCommand,
				CommandType.FileExit);

			cm.AddTo(EditMenu,
				CommandType.Delete,
				"-",
				CommandType.MarkRead,
				CommandType.MarkUnread,
				CommandType.MarkReadAll,
				CommandType.MarkReadUnselected,
				"-",
				CommandType.MarkLater);

			cm.AddTo(ViewMenu,
				CommandType.ViewStateAll,
				CommandType.ViewStateUnread,
				CommandType.ViewStateLater,
				CommandType.ViewStateUnreadOrLater,
				"-",
				CommandType.ViewDateAll,
				CommandType.ViewDate1Day,
				CommandType.ViewDate7Days,
				"-",
				CommandType.ViewSortDate,
				CommandType.ViewSortTitle,
				CommandType.ViewSortSubject,
				"-",
				CommandType.GoChannelTreeView,
				"-",
				CommandType.WebView);

			cm.AddTo(ToolMenu,
				CommandType.UpdateAllChannels,
				CommandType.UpdateChannel,
				"-",
				CommandType.Options);

			ToolBar.ImageList = this.CommandContext.ToolbarImageList;
			cm.AddTo(ToolBar,
				CommandType.UpdateAllChannels,
				"-",
				CommandType.AddFolder,
				CommandType.AddURI,
				CommandType.AddFilter,
				"-",
				CommandType.Subscribe,
				CommandType.Unsubscribe,
				"-",
				CommandType.MarkRead,
				CommandType.MarkReadAll,
				"-",
				CommandType.GoChannelTreeView,
				"BrowserGoBack",
				"BrowserGoForward");


			// Places the address label and box right of the last button: left is the largest
			// button right edge, each control is centered vertically, e.g. toolbar height 42 and
			// label height 16 give top 13, and the box stretches to 4 pixels short of the
			// toolbar's right edge, e.g. width 632 and label right 400 give 228.
			int left = 0;
			foreach (ToolBarButton button in ToolBar.Buttons)
				left = Math.Max(left, button.Rectangle.Right);

			int height = this.ToolBar.Height;
			AddressLabel.Bounds = new Rectangle(left, (height - AddressLabel.Height) / 2, AddressLabel.Width, AddressLabel.Height);
			left = AddressLabel.Right;
			AddressTextBox.Bounds = new Rectangle(left, (height - AddressTextBox.Height) / 2, this.ToolBar.Width - left - 4, AddressTextBox.Height);
		}
	}

}
