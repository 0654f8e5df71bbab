/*
 * A settings dialog that copies the current user's options into its controls when it loads and
 * writes them back when OK is clicked. OnLoad fills every control and then calls UpdateEnabled by
 * hand. After that, CheckedChanged events keep panels, spinners and the mail help text in step
 * with the check boxes. OnApply stores every value inside one batch change and has the two channel
 * trees save their own flags. It then starts the POP3 server and, when the product is not
 * full-featured, may show the registration dialog. The constructor must give both trees their news
 * object and flag before either OnLoad or OnApply runs.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using ObvaDex;

namespace RalneRo.Windows
{
	public class OptionsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TabControl TabControl;
		private System.Windows.Forms.Button bOK;
		private System.Windows.Forms.Button bCancel;
		private System.Windows.Forms.TabPage tabPage1;
		/// <summary>
		/// chkListView and chkWebView sit in the same tab page, so WinForms keeps at most one of
		/// them checked; chkWebView starts checked.
		/// </summary>
		private System.Windows.Forms.RadioButton chkListView;
		private System.Windows.Forms.RadioButton chkWebView;
		private System.Windows.Forms.CheckBox chkExternalBrowser;
		private System.Windows.Forms.CheckBox chkMarkSameUrl;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.NumericUpDown numRefreshInterval;
		private System.Windows.Forms.CheckBox chkAutoUpdate;
		/// <summary>
		/// Holds the list-view-only options, and UpdateEnabled enables it only while list view is
		/// chosen.
		/// </summary>
		private System.Windows.Forms.Panel pnlListView;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.NumericUpDown numAutoMarkRead;
		private System.Windows.Forms.CheckBox chkAutoMarkRead;
		private System.Windows.Forms.CheckBox chkAutoNavigate;
		private System.Windows.Forms.Label label3;
		/// <summary>
		/// This tree is bound to the Offline flag in the constructor, and OnApply persists it
		/// through SaveFlags.
		/// </summary>
		private ChannelTreeView OfflineChannels;
		private System.Windows.Forms.CheckBox MarkReadAllOnNextChannel;
		private System.Windows.Forms.Button bClearCachedFlags;
		private System.Windows.Forms.CheckBox MarkReadAllOnNextMessage;
		private System.Windows.Forms.CheckBox ClearLaterOnOpen;
		private System.Windows.Forms.TabPage tabPage3;
		private ChannelTreeView MarkReadChannels;
		private System.Windows.Forms.RadioButton AutoMarkRead;
		private System.Windows.Forms.RadioButton AutoMarkReadExcept;
		private System.Windows.Forms.TabPage MailTabPage;
		private System.Windows.Forms.CheckBox MailLater;
		private System.Windows.Forms.CheckBox MailUnread;
		/// <summary>
		/// This read-only box is rewritten by UpdateEnabled whenever either mail check box changes.
		/// </summary>
		private System.Windows.Forms.TextBox MailMessage;
		/// <summary>
		/// Opens the proxy dialog through OnProxy; OnApply writes no proxy value itself.
		/// </summary>
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.NumericUpDown WebViewMaxItems;
		private System.Windows.Forms.Panel pnlWebView;
		private System.Windows.Forms.Label label5;
		/// <summary>
		/// The designer leaves the minimum at 0 and sets the maximum to 1024, so a stored port
		/// outside 0 to 1024 makes the Value assignment in OnLoad throw.
		/// </summary>
		private System.Windows.Forms.NumericUpDown Pop3Port;
		private System.Windows.Forms.CheckBox chkLogAsUnread;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// InitializeComponent must come first because it creates both trees; touching them earlier
		/// would dereference null fields.
		/// </summary>
		public OptionsForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			//チャンネルツリー
			OfflineChannels.News = CommandContext.Current.News;
			// Each tree edits one channel flag. Here, ticked folders are cached for offline
			// reading.
			OfflineChannels.Flags =  Core.Channel.Flags.Offline;	//既定はキャッシュ対象

			MarkReadChannels.News = CommandContext.Current.News;
			// Here, ticked folders are the ones listed for the auto mark-read rule chosen on the
			// same tab.
			MarkReadChannels.Flags = Core.Channel.Flags.AutoMarkRead;	//既定は自動既読チェック対象外
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Child controls are disposed through the base Form, and components only covers
			// non-control designer components.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.TabControl = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.pnlWebView = new System.Windows.Forms.Panel();
			this.label4 = new System.Windows.Forms.Label();
			this.WebViewMaxItems = new System.Windows.Forms.NumericUpDown();
			this.ClearLaterOnOpen = new System.Windows.Forms.CheckBox();
			this.MarkReadAllOnNextChannel = new System.Windows.Forms.CheckBox();
			this.pnlListView = new System.Windows.Forms.Panel();
			this.MarkReadAllOnNextMessage = new System.Windows.Forms.CheckBox();
			this.chkAutoNavigate = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.numAutoMarkRead = new System.Windows.Forms.NumericUpDown();
			this.chkAutoMarkRead = new System.Windows.Forms.CheckBox();
			this.chkMarkSameUrl = new System.Windows.Forms.CheckBox();
			this.chkExternalBrowser = new System.Windows.Forms.CheckBox();
			this.chkWebView = new System.Windows.Forms.RadioButton();
			this.chkListView = new System.Windows.Forms.RadioButton();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.chkLogAsUnread = new System.Windows.Forms.CheckBox();
			this.button1 = new System.Windows.Forms.Button();
			this.bClearCachedFlags = new System.Windows.Forms.Button();
			this.OfflineChannels = new RalneRo.Windows.ChannelTreeView();
			this.label3 = new System.Windows.Forms.Label();
			this.chkAutoUpdate = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.numRefreshInterval = new System.Windows.Forms.NumericUpDown();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.AutoMarkRead = new System.Windows.Forms.RadioButton();
			this.MarkReadChannels = new RalneRo.Windows.ChannelTreeView();
			this.AutoMarkReadExcept = new System.Windows.Forms.RadioButton();
			this.MailTabPage = new System.Windows.Forms.TabPage();
			this.Pop3Port = new System.Windows.Forms.NumericUpDown();
			this.label5 = new System.Windows.Forms.Label();
			this.MailMessage = new System.Windows.Forms.TextBox();
			this.MailLater = new System.Windows.Forms.CheckBox();
			this.MailUnread = new System.Windows.Forms.CheckBox();
			this.bOK = new System.Windows.Forms.Button();
			this.bCancel = new System.Windows.Forms.Button();
			this.TabControl.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.pnlWebView.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.WebViewMaxItems)).BeginInit();
			this.pnlListView.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numAutoMarkRead)).BeginInit();
			this.tabPage2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numRefreshInterval)).BeginInit();
			this.tabPage3.SuspendLayout();
			this.MailTabPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.Pop3Port)).BeginInit();
			this.SuspendLayout();
			// 
			// TabControl
			// 
			this.TabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.TabControl.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.tabPage1,
																					 this.tabPage2,
																					 this.tabPage3,
																					 this.MailTabPage});
			this.TabControl.Location = new System.Drawing.Point(4, 4);
			this.TabControl.Name = "TabControl";
			this.TabControl.SelectedIndex = 0;
			this.TabControl.Size = new System.Drawing.Size(364, 276);
			this.TabControl.TabIndex = 0;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.pnlWebView,
																				   this.ClearLaterOnOpen,
																				   this.MarkReadAllOnNextChannel,
																				   this.pnlListView,
																				   this.chkMarkSameUrl,
																				   this.chkExternalBrowser,
																				   this.chkWebView,
																				   this.chkListView});
			this.tabPage1.Location = new System.Drawing.Point(4, 21);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(356, 251);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "表示";
			// 
			// pnlWebView
			// 
			this.pnlWebView.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.label4,
																					 this.WebViewMaxItems});
			this.pnlWebView.Location = new System.Drawing.Point(24, 128);
			this.pnlWebView.Name = "pnlWebView";
			this.pnlWebView.Size = new System.Drawing.Size(328, 24);
			this.pnlWebView.TabIndex = 3;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(0, 0);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(184, 19);
			this.label4.TabIndex = 0;
			this.label4.Text = "1ページに表示する最大記事数(&M) :";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// WebViewMaxItems
			// 
			this.WebViewMaxItems.Increment = new System.Decimal(new int[] {
																			  100,
																			  0,
																			  0,
																			  0});
			this.WebViewMaxItems.Location = new System.Drawing.Point(208, 0);
			this.WebViewMaxItems.Maximum = new System.Decimal(new int[] {
																			5000,
																			0,
																			0,
																			0});
			this.WebViewMaxItems.Name = "WebViewMaxItems";
			this.WebViewMaxItems.Size = new System.Drawing.Size(56, 19);
			this.WebViewMaxItems.TabIndex = 1;
			this.WebViewMaxItems.Value = new System.Decimal(new int[] {
																		  5000,
																		  0,
																		  0,
																		  0});
			// 
			// ClearLaterOnOpen
			// 
			this.ClearLaterOnOpen.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.ClearLaterOnOpen.Location = new System.Drawing.Point(8, 200);
			this.ClearLaterOnOpen.Name = "ClearLaterOnOpen";
			this.ClearLaterOnOpen.Size = new System.Drawing.Size(256, 24);
			this.ClearLaterOnOpen.TabIndex = 6;
			this.ClearLaterOnOpen.Text = "記事を開いた時に [後で読む] をオフにする(&L)";
			// 
			// MarkReadAllOnNextChannel
			// 
			this.MarkReadAllOnNextChannel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.MarkReadAllOnNextChannel.Location = new System.Drawing.Point(8, 224);
			this.MarkReadAllOnNextChannel.Name = "MarkReadAllOnNextChannel";
			this.MarkReadAllOnNextChannel.Size = new System.Drawing.Size(336, 24);
			this.MarkReadAllOnNextChannel.TabIndex = 7;
			this.MarkReadAllOnNextChannel.Text = "スペース キーで次のフォルダへ移動する時、すべて既読にする(&F)";
			// 
			// pnlListView
			// 
			this.pnlListView.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
			this.pnlListView.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.MarkReadAllOnNextMessage,
																					  this.chkAutoNavigate,
																					  this.label1,
																					  this.numAutoMarkRead,
																					  this.chkAutoMarkRead});
			this.pnlListView.Location = new System.Drawing.Point(24, 32);
			this.pnlListView.Name = "pnlListView";
			this.pnlListView.Size = new System.Drawing.Size(328, 72);
			this.pnlListView.TabIndex = 1;
			// 
			// MarkReadAllOnNextMessage
			// 
			this.MarkReadAllOnNextMessage.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.MarkReadAllOnNextMessage.Location = new System.Drawing.Point(0, 48);
			this.MarkReadAllOnNextMessage.Name = "MarkReadAllOnNextMessage";
			this.MarkReadAllOnNextMessage.Size = new System.Drawing.Size(320, 24);
			this.MarkReadAllOnNextMessage.TabIndex = 4;
			this.MarkReadAllOnNextMessage.Text = "スペースキーで次のメッセージへ移動する時、既読にする(&S)";
			// 
			// chkAutoNavigate
			// 
			this.chkAutoNavigate.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkAutoNavigate.Location = new System.Drawing.Point(0, 24);
			this.chkAutoNavigate.Name = "chkAutoNavigate";
			this.chkAutoNavigate.Size = new System.Drawing.Size(296, 24);
			this.chkAutoNavigate.TabIndex = 3;
			this.chkAutoNavigate.Text = "件名だけの場合、自動的にウェブページを表示する(&N)";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(272, 1);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(16, 23);
			this.label1.TabIndex = 2;
			this.label1.Text = "秒";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numAutoMarkRead
			// 
			this.numAutoMarkRead.Location = new System.Drawing.Point(208, 3);
			this.numAutoMarkRead.Minimum = new System.Decimal(new int[] {
																			1,
																			0,
																			0,
																			0});
			this.numAutoMarkRead.Name = "numAutoMarkRead";
			this.numAutoMarkRead.Size = new System.Drawing.Size(56, 19);
			this.numAutoMarkRead.TabIndex = 1;
			this.numAutoMarkRead.Value = new System.Decimal(new int[] {
																		  1,
																		  0,
																		  0,
																		  0});
			// 
			// chkAutoMarkRead
			// 
			this.chkAutoMarkRead.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkAutoMarkRead.Location = new System.Drawing.Point(0, 0);
			this.chkAutoMarkRead.Name = "chkAutoMarkRead";
			this.chkAutoMarkRead.Size = new System.Drawing.Size(208, 24);
			this.chkAutoMarkRead.TabIndex = 0;
			this.chkAutoMarkRead.Text = "次の時間閲覧したら既読にする(&M)";
			this.chkAutoMarkRead.CheckedChanged += new System.EventHandler(this.UpdateEnabled);
			// 
			// chkMarkSameUrl
			// 
			this.chkMarkSameUrl.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkMarkSameUrl.Location = new System.Drawing.Point(8, 152);
			this.chkMarkSameUrl.Name = "chkMarkSameUrl";
			this.chkMarkSameUrl.Size = new System.Drawing.Size(208, 24);
			this.chkMarkSameUrl.TabIndex = 4;
			this.chkMarkSameUrl.Text = "同じ URL をまとめて既読にする(&A)";
			// 
			// chkExternalBrowser
			// 
			this.chkExternalBrowser.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkExternalBrowser.Location = new System.Drawing.Point(8, 176);
			this.chkExternalBrowser.Name = "chkExternalBrowser";
			this.chkExternalBrowser.Size = new System.Drawing.Size(224, 24);
			this.chkExternalBrowser.TabIndex = 5;
			this.chkExternalBrowser.Text = "常に新しいブラウザのウィンドウを開く(&E)";
			// 
			// chkWebView
			// 
			this.chkWebView.Checked = true;
			this.chkWebView.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkWebView.Location = new System.Drawing.Point(8, 104);
			this.chkWebView.Name = "chkWebView";
			this.chkWebView.TabIndex = 2;
			this.chkWebView.TabStop = true;
			this.chkWebView.Text = "Web 表示(&W)";
			this.chkWebView.CheckedChanged += new System.EventHandler(this.UpdateEnabled);
			// 
			// chkListView
			// 
			this.chkListView.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkListView.Location = new System.Drawing.Point(8, 8);
			this.chkListView.Name = "chkListView";
			this.chkListView.TabIndex = 0;
			this.chkListView.Text = "リスト表示(&L)";
			this.chkListView.CheckedChanged += new System.EventHandler(this.UpdateEnabled);
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.chkLogAsUnread,
																				   this.button1,
																				   this.bClearCachedFlags,
																				   this.OfflineChannels,
																				   this.label3,
																				   this.chkAutoUpdate,
																				   this.label2,
																				   this.numRefreshInterval});
			this.tabPage2.Location = new System.Drawing.Point(4, 21);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(356, 251);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "更新";
			// 
			// chkLogAsUnread
			// 
			this.chkLogAsUnread.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkLogAsUnread.Location = new System.Drawing.Point(8, 32);
			this.chkLogAsUnread.Name = "chkLogAsUnread";
			this.chkLogAsUnread.Size = new System.Drawing.Size(224, 24);
			this.chkLogAsUnread.TabIndex = 4;
			this.chkLogAsUnread.Text = "更新記録作成時に未読で作成する(&L)";
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.button1.Location = new System.Drawing.Point(272, 8);
			this.button1.Name = "button1";
			this.button1.TabIndex = 3;
			this.button1.Text = "プロキシ(&X)...";
			this.button1.Click += new System.EventHandler(this.OnProxy);
			// 
			// bClearCachedFlags
			// 
			this.bClearCachedFlags.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.bClearCachedFlags.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bClearCachedFlags.Location = new System.Drawing.Point(272, 32);
			this.bClearCachedFlags.Name = "bClearCachedFlags";
			this.bClearCachedFlags.TabIndex = 5;
			this.bClearCachedFlags.Text = "再取得(&R)";
			this.bClearCachedFlags.Click += new System.EventHandler(this.OnClearCachedFlags);
			// 
			// OfflineChannels
			// 
			this.OfflineChannels.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.OfflineChannels.FullRowSelect = true;
			this.OfflineChannels.HideSelection = false;
			this.OfflineChannels.ImageIndex = -1;
			this.OfflineChannels.Location = new System.Drawing.Point(8, 80);
			this.OfflineChannels.Name = "OfflineChannels";
			this.OfflineChannels.SelectedImageIndex = -1;
			this.OfflineChannels.Size = new System.Drawing.Size(342, 168);
			this.OfflineChannels.TabIndex = 7;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 64);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(176, 16);
			this.label3.TabIndex = 6;
			this.label3.Text = "オフライン用にページを取得する(&O)";
			// 
			// chkAutoUpdate
			// 
			this.chkAutoUpdate.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkAutoUpdate.Location = new System.Drawing.Point(8, 8);
			this.chkAutoUpdate.Name = "chkAutoUpdate";
			this.chkAutoUpdate.Size = new System.Drawing.Size(96, 24);
			this.chkAutoUpdate.TabIndex = 0;
			this.chkAutoUpdate.Text = "自動更新(&A)";
			this.chkAutoUpdate.CheckedChanged += new System.EventHandler(this.UpdateEnabled);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(152, 9);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 23);
			this.label2.TabIndex = 2;
			this.label2.Text = "時間ごと";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numRefreshInterval
			// 
			this.numRefreshInterval.Location = new System.Drawing.Point(104, 11);
			this.numRefreshInterval.Maximum = new System.Decimal(new int[] {
																			   168,
																			   0,
																			   0,
																			   0});
			this.numRefreshInterval.Minimum = new System.Decimal(new int[] {
																			   1,
																			   0,
																			   0,
																			   0});
			this.numRefreshInterval.Name = "numRefreshInterval";
			this.numRefreshInterval.Size = new System.Drawing.Size(48, 19);
			this.numRefreshInterval.TabIndex = 1;
			this.numRefreshInterval.Value = new System.Decimal(new int[] {
																			 1,
																			 0,
																			 0,
																			 0});
			// 
			// tabPage3
			// 
			this.tabPage3.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.AutoMarkRead,
																				   this.MarkReadChannels,
																				   this.AutoMarkReadExcept});
			this.tabPage3.Location = new System.Drawing.Point(4, 21);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Size = new System.Drawing.Size(356, 251);
			this.tabPage3.TabIndex = 2;
			this.tabPage3.Text = "既読";
			// 
			// AutoMarkRead
			// 
			this.AutoMarkRead.Checked = true;
			this.AutoMarkRead.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.AutoMarkRead.Location = new System.Drawing.Point(8, 8);
			this.AutoMarkRead.Name = "AutoMarkRead";
			this.AutoMarkRead.Size = new System.Drawing.Size(280, 16);
			this.AutoMarkRead.TabIndex = 0;
			this.AutoMarkRead.TabStop = true;
			this.AutoMarkRead.Text = "以下で指定したフォルダを自動的に既読にする(&M)";
			// 
			// MarkReadChannels
			// 
			this.MarkReadChannels.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.MarkReadChannels.FullRowSelect = true;
			this.MarkReadChannels.HideSelection = false;
			this.MarkReadChannels.ImageIndex = -1;
			this.MarkReadChannels.Location = new System.Drawing.Point(8, 48);
			this.MarkReadChannels.Name = "MarkReadChannels";
			this.MarkReadChannels.SelectedImageIndex = -1;
			this.MarkReadChannels.Size = new System.Drawing.Size(342, 200);
			this.MarkReadChannels.TabIndex = 2;
			// 
			// AutoMarkReadExcept
			// 
			this.AutoMarkReadExcept.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.AutoMarkReadExcept.Location = new System.Drawing.Point(8, 24);
			this.AutoMarkReadExcept.Name = "AutoMarkReadExcept";
			this.AutoMarkReadExcept.Size = new System.Drawing.Size(304, 16);
			this.AutoMarkReadExcept.TabIndex = 1;
			this.AutoMarkReadExcept.Text = "以下で指定したフォルダ以外を自動的に既読にする(&E)";
			// 
			// MailTabPage
			// 
			this.MailTabPage.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.Pop3Port,
																					  this.label5,
																					  this.MailMessage,
																					  this.MailLater,
																					  this.MailUnread});
			this.MailTabPage.Location = new System.Drawing.Point(4, 21);
			this.MailTabPage.Name = "MailTabPage";
			this.MailTabPage.Size = new System.Drawing.Size(356, 251);
			this.MailTabPage.TabIndex = 3;
			this.MailTabPage.Text = "メール";
			// 
			// Pop3Port
			// 
			this.Pop3Port.Location = new System.Drawing.Point(176, 48);
			this.Pop3Port.Maximum = new System.Decimal(new int[] {
																	 1024,
																	 0,
																	 0,
																	 0});
			this.Pop3Port.Name = "Pop3Port";
			this.Pop3Port.Size = new System.Drawing.Size(64, 19);
			this.Pop3Port.TabIndex = 3;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(16, 48);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(128, 19);
			this.label5.TabIndex = 2;
			this.label5.Text = "POP3 のポート番号(&P) :";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// MailMessage
			// 
			this.MailMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.MailMessage.Location = new System.Drawing.Point(8, 80);
			this.MailMessage.Multiline = true;
			this.MailMessage.Name = "MailMessage";
			this.MailMessage.ReadOnly = true;
			this.MailMessage.Size = new System.Drawing.Size(336, 159);
			this.MailMessage.TabIndex = 4;
			this.MailMessage.Text = "";
			// 
			// MailLater
			// 
			this.MailLater.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.MailLater.Location = new System.Drawing.Point(8, 24);
			this.MailLater.Name = "MailLater";
			this.MailLater.Size = new System.Drawing.Size(176, 16);
			this.MailLater.TabIndex = 1;
			this.MailLater.Text = "後で読むをメール連携する(&L)";
			this.MailLater.CheckedChanged += new System.EventHandler(this.UpdateEnabled);
			// 
			// MailUnread
			// 
			this.MailUnread.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.MailUnread.Location = new System.Drawing.Point(8, 8);
			this.MailUnread.Name = "MailUnread";
			this.MailUnread.Size = new System.Drawing.Size(152, 16);
			this.MailUnread.TabIndex = 0;
			this.MailUnread.Text = "未読をメール連携する(&U)";
			this.MailUnread.CheckedChanged += new System.EventHandler(this.UpdateEnabled);
			// 
			// bOK
			// 
			this.bOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.bOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bOK.Location = new System.Drawing.Point(192, 288);
			this.bOK.Name = "bOK";
			this.bOK.TabIndex = 1;
			this.bOK.Text = "OK";	//OK
			this.bOK.Click += new System.EventHandler(this.OnApply);
			// 
			// bCancel
			// 
			this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.bCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bCancel.Location = new System.Drawing.Point(280, 288);
			this.bCancel.Name = "bCancel";
			this.bCancel.TabIndex = 2;
			this.bCancel.Text = "キャンセル";
			// 
			// OptionsForm
			// 
			this.AcceptButton = this.bOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.bCancel;
			this.ClientSize = new System.Drawing.Size(376, 318);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.bCancel,
																		  this.bOK,
																		  this.TabControl});
			this.MinimumSize = new System.Drawing.Size(384, 352);
			this.Name = "OptionsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "オプション";
			this.Load += new System.EventHandler(this.OnLoad);
			this.TabControl.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.pnlWebView.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.WebViewMaxItems)).EndInit();
			this.pnlListView.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numAutoMarkRead)).EndInit();
			this.tabPage2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numRefreshInterval)).EndInit();
			this.tabPage3.ResumeLayout(false);
			this.MailTabPage.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.Pop3Port)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Runs on Load, before the form is first shown, so each opening reflects the options as
		/// they are at that moment.
		/// </summary>
		private void OnLoad(object sender, System.EventArgs e)
		{
			CommandContext cc = CommandContext.Current;
			Core.News news = cc.News;
			Core.User user = news.UserOptions;
			chkListView.Checked = user.IsListView;
			// The cast truncates, so a stored 2.7 seconds loads as 2.
			int markReadSeconds = (int)user.MarkReadInterval.TotalSeconds;
			// Setting Checked can raise CheckedChanged and run UpdateEnabled early. It reads only
			// Checked states and never spinner values, so the spinner being set afterwards does
			// not matter.
			chkAutoMarkRead.Checked = markReadSeconds > 0;
			// Zero stored means auto mark-read is off. The spinner's minimum is 1, so 0 cannot be
			// written to it; 5 is shown instead so that re-enabling starts from a usable value.
			numAutoMarkRead.Value = markReadSeconds > 0 ? markReadSeconds : 5;
			chkAutoNavigate.Checked = user.IsAutoNavigate;
			// The spinner allows 0 to 5000, so a stored count above 5000 makes this assignment
			// throw ArgumentOutOfRangeException.
			WebViewMaxItems.Value = user.WebViewMaxItems;
			chkExternalBrowser.Checked = user.IsExternalBrowser;
			chkMarkSameUrl.Checked = user.IsMarkSameUrl;

			ClearLaterOnOpen.Checked = user.IsClearLaterOnOpen;
			MarkReadAllOnNextMessage.Checked = user.IsMarkReadOnNextMessage;
			MarkReadAllOnNextChannel.Checked = user.IsMarkReadOnNextChannel;

			// Hours are truncated the same way: a stored 90 minutes loads as 1, and saving then
			// writes back exactly 1 hour.
			int interval = (int)user.RefreshInterval.TotalHours;
			chkAutoUpdate.Checked = interval > 0;
			// Zero means auto refresh is off. The spinner's range is 1 to 168, so 1 stands in
			// while the box is unchecked.
			numRefreshInterval.Value = interval > 0 ? interval : 1;
			chkLogAsUnread.Checked = user.IsLogAsUnread;

			// Both radio buttons are set explicitly so the pair is consistent whichever way the
			// flag points.
			bool isExcept = user.IsAutoMarkReadExcept;
			AutoMarkReadExcept.Checked = isExcept;
			AutoMarkRead.Checked = !isExcept;

			MailUnread.Checked = user.IsMailUnread;
			MailLater.Checked = user.IsMailLater;
			// Like WebViewMaxItems, this needs the stored port to lie within the spinner's 0 to
			// 1024 range.
			Pop3Port.Value = user.Pop3Port;
			// The standard edition always keeps the mail tab. The full-feature edition hides it
			// when mail is not enabled for the user.
			switch (Core.ProductInfo.OemType)
			{
			case Core.OemType.Elbelia:
				if (!user.IsMailEnabled)
				{
					// Removing the page leaves its controls alive with the values loaded above, so
					// OnApply still writes those same values back unchanged.
					TabControl.TabPages.Remove(MailTabPage);
				}
				break;
			case Core.OemType.None:
				break;
			}
			// Removing a page can shift the selection, so the first tab is reselected here.
			TabControl.SelectedIndex = 0;
			// This is called directly because setting Checked to the value it already has raises
			// no CheckedChanged, and the panels and mail text must still start out consistent.
			UpdateEnabled(sender, e);
		}

		/// <summary>
		/// Wired only to the OK button; Cancel has no handler, so this is the one place where the
		/// form writes options.
		/// </summary>
		private void OnApply(object sender, System.EventArgs e)
		{
			CommandContext cc = CommandContext.Current;
			Core.News news = cc.News;
			Core.User user = news.UserOptions;
			// All settings are written inside one batch. The finally block ends the batch even if
			// a setter or the server start throws.
			news.BeginBatchChange();
			try
			{
				// The values are saved in the same order as the tabs: display, update, mark-read
				// and mail.
				user.IsListView = chkListView.Checked;
				// TimeSpan.Zero is the "off" value that OnLoad reads back as an unchecked box, so
				// the two methods must agree on it.
				user.MarkReadInterval = chkAutoMarkRead.Checked ? TimeSpan.FromSeconds((double)numAutoMarkRead.Value) : TimeSpan.Zero;
				user.IsAutoNavigate = chkAutoNavigate.Checked;
				user.WebViewMaxItems = (int)WebViewMaxItems.Value;
				user.IsExternalBrowser = chkExternalBrowser.Checked;
				user.IsMarkSameUrl = chkMarkSameUrl.Checked;

				user.IsClearLaterOnOpen = ClearLaterOnOpen.Checked;
				user.IsMarkReadOnNextMessage = MarkReadAllOnNextMessage.Checked;
				user.IsMarkReadOnNextChannel = MarkReadAllOnNextChannel.Checked;
				// This uses the same Zero-means-off rule as the mark-read interval.
				user.RefreshInterval = chkAutoUpdate.Checked ? TimeSpan.FromHours((double)numRefreshInterval.Value) : TimeSpan.Zero;
				user.IsLogAsUnread = chkLogAsUnread.Checked;
				// Each tree saves the flag it was given in the constructor: Offline here and
				// AutoMarkRead for MarkReadChannels below.
				OfflineChannels.SaveFlags();

				user.IsAutoMarkReadExcept = AutoMarkReadExcept.Checked;
				MarkReadChannels.SaveFlags();

				user.IsMailUnread = MailUnread.Checked;
				user.IsMailLater = MailLater.Checked;
				// The decimal cast drops nothing, because the spinner has no decimal places and
				// holds whole numbers only.
				user.Pop3Port = (int)Pop3Port.Value;
				// The POP3 server is started only after the port and mail flags are stored, so it
				// picks up the new values.
				MainForm.StartPop3Server(this, news);
			}
			finally
			{
				news.EndBatchChange();
			}

			// This check runs after EndBatchChange, so it sees the flags the two trees have just
			// saved.
			Core.Channel rc = news.RootChannel;
			// The registration check tests the saved state rather than the controls, so an option
			// that was already on before the dialog opened also counts.
			if (!Core.ProductInfo.IsFullFeature)
			{
				// If any limited feature is in use without the full product, the registration
				// dialog is shown. The settings stay saved either way.
				if (user.IsMailEnabled || rc.Is(OfflineChannels.Flags, true) || user.IsAutoMarkReadExcept || rc.Is(MarkReadChannels.Flags, true))
				{
					Register.ShowRegisterDialog(this);
				}
			}
		}

		/// <summary>
		/// Wired to CheckedChanged on the two view radios, chkAutoMarkRead, chkAutoUpdate and both
		/// mail boxes, and also called from OnLoad. Every enabled state and the mail text are
		/// recomputed from scratch each time, so the result does not depend on which event fired.
		/// </summary>
		private void UpdateEnabled(object sender, System.EventArgs e)
		{
			// The two panels are mutually exclusive, and only the panel for the chosen view is
			// editable.
			pnlListView.Enabled = chkListView.Checked;
			pnlWebView.Enabled = !chkListView.Checked;
			// A disabled spinner keeps its number, but OnApply writes TimeSpan.Zero while the box
			// is unchecked, so that number is not saved. For refresh, the highest value allowed is
			// 168 hours, or seven days.
			numAutoMarkRead.Enabled = chkAutoMarkRead.Checked;
			numRefreshInterval.Enabled = chkAutoUpdate.Checked;

			// [メール連携] をいじった時に明細を更新
			if (!MailUnread.Checked && !MailLater.Checked)
			{
				MailMessage.Text = "メール連携は現在オフです。\r\n\r\nメールソフトで読みたい記事について、上のチェックをオンにしてください。";	//日本語
				return;
			}

			// This runs after the "off" check, so an unregistered user with mail off sees the off
			// text and not the trial notice.
			if (!Core.ProductInfo.IsFullFeature)
			{
				//以下のメールが現在利用できない旨
				MailMessage.Text = "体験版期間が終了したため、メール連携をご利用いただけません。\r\n\r\n詳しくは [ヘルプ] - [製品登録] をご覧ください。";	//日本語
				return;
			}

			// Placeholder {1} is the local host name and {0} is the product name, so the argument
			// order does not match the order in the text.
			MailMessage.Text = string.Format("メール連携は現在オンです。\r\n\r\nメールソフトで、以下のメールアカウントを作成してください。\r\n\r\nアカウントの種類 : POP3\r\n受信メールサーバー (POP3) : {1}\r\n送信メールサーバー (SMTP) : 他のメールアカウントと同じ\r\nアカウント名 : 自分のメールアドレス\r\nパスワードなど他の情報は任意です。\r\n\r\nメールソフトで送受信する時には、先に {0} を起動してください。", Core.ProductInfo.DisplayName, System.Net.Dns.GetHostName());
		}

		/// <summary>
		/// This acts at once after the Yes answer, outside OnApply's batch, so pressing Cancel on
		/// the dialog afterwards does not undo the cleared marks.
		/// </summary>
		private void OnClearCachedFlags(object sender, System.EventArgs e)
		{
			if (MessageBox.Show(this, "オフライン用にキャッシュ済みのマークをすべて消して、\r\n次の更新時に再取得します。\r\n\r\nよろしいですか?", Application2.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
			{
				CommandContext.Current.News.ClearCachedFlagAll();
			}
		}

		/// <summary>
		/// Proxy settings are edited in their own dialog, owned by this form, and OnApply does not
		/// touch them.
		/// </summary>
		private void OnProxy(object sender, System.EventArgs e)
		{
			Solveto.Net.DefaultProxy.ShowCustomizeDialog(this);
		}
	}
}
