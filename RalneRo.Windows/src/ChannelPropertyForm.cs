/*
 * Modal dialog that either edits an existing channel's name and URL (ShowProperty) or creates a
 * new child channel (AddChild). When editing, the URL list is hidden and the channel's HTML
 * description is shown. When creating, the HTML view is hidden and a URL list is offered instead.
 * That list is filled either from open browser windows or by auto-discovery, which combines
 * matching channels already in the news with feeds found at the entered URL. OK either updates the
 * channel or asks the parent to add one, and the dialog stays open if adding fails.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Solveto;
using Solveto.Html;
using Solveto.Net;
using Solveto.Windows.Forms;
using ObvaDex;
using mshtml;
using RalneRo.Core;

namespace RalneRo.Windows
{
	public class ChannelPropertyForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox txtTitle;
		private System.Windows.Forms.Button bOK;
		private System.Windows.Forms.Button bCancel;
		private System.Windows.Forms.Label lblUrl;
		private System.Windows.Forms.Label lblName;
		private Solveto.Html.HtmlControl Html;
		private System.Windows.Forms.Panel UrlListPanel;
		private System.Windows.Forms.TextBox txtUrl;
		private System.Windows.Forms.ListBox UrlList;
		private System.Windows.Forms.RadioButton ShowUrlsFromIE;
		private System.Windows.Forms.RadioButton AutoDiscover;
		private System.Windows.Forms.Button bRediscover;

		System.ComponentModel.Container components = null;
		RalneRo.Core.Channel ParentChannel;
		RalneRo.Core.Channel Channel;
		/// <summary>
		/// IsHtmlPanel and HtmlText hold what OnDocumentComplete writes into the HTML control once
		/// its document is ready.
		/// </summary>
		bool IsHtmlPanel = false;
		/// <summary>
		/// Once set by any failure in FillUrlListFromIE, later activations stop trying to read
		/// browser windows for the rest of this dialog's life.
		/// </summary>
		bool DisableFillUrlListFromIE = false;
		string HtmlText;

		/// <summary>
		/// The constructor is private, so the dialog is opened only through AddChild or
		/// ShowProperty, which set Channel or ParentChannel before Load runs.
		/// </summary>
		ChannelPropertyForm()
		{
			InitializeComponent();
			// イベントを定義する。
			Html.DocumentComplete +=new Solveto.Html.HtmlNavigationEventHandler(OnDocumentComplete);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.lblName = new System.Windows.Forms.Label();
			this.txtTitle = new System.Windows.Forms.TextBox();
			this.lblUrl = new System.Windows.Forms.Label();
			this.bOK = new System.Windows.Forms.Button();
			this.bCancel = new System.Windows.Forms.Button();
			this.Html = new Solveto.Html.HtmlControl();
			this.txtUrl = new System.Windows.Forms.TextBox();
			this.UrlListPanel = new System.Windows.Forms.Panel();
			this.AutoDiscover = new System.Windows.Forms.RadioButton();
			this.ShowUrlsFromIE = new System.Windows.Forms.RadioButton();
			this.UrlList = new System.Windows.Forms.ListBox();
			this.bRediscover = new System.Windows.Forms.Button();
			this.UrlListPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// lblName
			// 
			this.lblName.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblName.Location = new System.Drawing.Point(8, 8);
			this.lblName.Name = "lblName";
			this.lblName.Size = new System.Drawing.Size(72, 23);
			this.lblName.TabIndex = 6;
			this.lblName.Text = "名前(&N) :";
			this.lblName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtTitle
			// 
			this.txtTitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.txtTitle.Location = new System.Drawing.Point(80, 8);
			this.txtTitle.Name = "txtTitle";
			this.txtTitle.Size = new System.Drawing.Size(392, 19);
			this.txtTitle.TabIndex = 7;
			this.txtTitle.Text = "";
			this.txtTitle.TextChanged += new System.EventHandler(this.OnUpdateEnabled);
			// 
			// lblUrl
			// 
			this.lblUrl.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblUrl.Location = new System.Drawing.Point(8, 40);
			this.lblUrl.Name = "lblUrl";
			this.lblUrl.Size = new System.Drawing.Size(72, 23);
			this.lblUrl.TabIndex = 0;
			this.lblUrl.Text = "URL(&U) :";
			this.lblUrl.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// bOK
			// 
			this.bOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bOK.Location = new System.Drawing.Point(296, 280);
			this.bOK.Name = "bOK";
			this.bOK.TabIndex = 4;
			this.bOK.Text = "OK";
			this.bOK.Click += new System.EventHandler(this.bOK_Click);
			// 
			// bCancel
			// 
			this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.bCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bCancel.Location = new System.Drawing.Point(392, 280);
			this.bCancel.Name = "bCancel";
			this.bCancel.TabIndex = 5;
			this.bCancel.Text = "キャンセル";
			// 
			// Html
			// 
			this.Html.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.Html.Location = new System.Drawing.Point(80, 72);
			this.Html.Name = "Html";
			this.Html.Size = new System.Drawing.Size(392, 192);
			this.Html.TabIndex = 2;
			this.Html.TabStop = false;
			// 
			// txtUrl
			// 
			this.txtUrl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.txtUrl.Location = new System.Drawing.Point(80, 40);
			this.txtUrl.Name = "txtUrl";
			this.txtUrl.Size = new System.Drawing.Size(392, 19);
			this.txtUrl.TabIndex = 1;
			this.txtUrl.Text = "";
			this.txtUrl.TextChanged += new System.EventHandler(this.OnUpdateEnabled);
			// 
			// UrlListPanel
			// 
			this.UrlListPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.UrlListPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																					   this.bRediscover,
																					   this.AutoDiscover,
																					   this.ShowUrlsFromIE,
																					   this.UrlList});
			this.UrlListPanel.Location = new System.Drawing.Point(80, 72);
			this.UrlListPanel.Name = "UrlListPanel";
			this.UrlListPanel.Size = new System.Drawing.Size(392, 192);
			this.UrlListPanel.TabIndex = 3;
			// 
			// AutoDiscover
			// 
			this.AutoDiscover.Appearance = System.Windows.Forms.Appearance.Button;
			this.AutoDiscover.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.AutoDiscover.Location = new System.Drawing.Point(168, 0);
			this.AutoDiscover.Name = "AutoDiscover";
			this.AutoDiscover.Size = new System.Drawing.Size(136, 24);
			this.AutoDiscover.TabIndex = 1;
			this.AutoDiscover.Text = "URL から自動検出(&A)";
			this.AutoDiscover.CheckedChanged += new System.EventHandler(this.OnAutoDiscovery);
			// 
			// ShowUrlsFromIE
			// 
			this.ShowUrlsFromIE.Appearance = System.Windows.Forms.Appearance.Button;
			this.ShowUrlsFromIE.Checked = true;
			this.ShowUrlsFromIE.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.ShowUrlsFromIE.Location = new System.Drawing.Point(0, 0);
			this.ShowUrlsFromIE.Name = "ShowUrlsFromIE";
			this.ShowUrlsFromIE.Size = new System.Drawing.Size(168, 24);
			this.ShowUrlsFromIE.TabIndex = 0;
			this.ShowUrlsFromIE.TabStop = true;
			this.ShowUrlsFromIE.Text = "ブラウザで表示中のアドレス(&B)";
			this.ShowUrlsFromIE.CheckedChanged += new System.EventHandler(this.OnAutoDiscovery);
			// 
			// UrlList
			// 
			this.UrlList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.UrlList.ItemHeight = 12;
			this.UrlList.Location = new System.Drawing.Point(0, 32);
			this.UrlList.Name = "UrlList";
			this.UrlList.Size = new System.Drawing.Size(392, 160);
			this.UrlList.TabIndex = 3;
			this.UrlList.SelectedIndexChanged += new System.EventHandler(this.OnUrlSelected);
			// 
			// bRediscover
			// 
			this.bRediscover.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bRediscover.Location = new System.Drawing.Point(312, 0);
			this.bRediscover.Name = "bRediscover";
			this.bRediscover.TabIndex = 2;
			this.bRediscover.Text = "再検出(&R)";
			this.bRediscover.Visible = false;
			this.bRediscover.Click += new System.EventHandler(this.OnAutoDiscovery);
			// 
			// ChannelPropertyForm
			// 
			this.AcceptButton = this.bOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.bCancel;
			this.ClientSize = new System.Drawing.Size(488, 317);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.Html,
																		  this.txtUrl,
																		  this.txtTitle,
																		  this.UrlListPanel,
																		  this.bCancel,
																		  this.bOK,
																		  this.lblUrl,
																		  this.lblName});
			this.Name = "ChannelPropertyForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "プロパティ";
			this.Load += new System.EventHandler(this.OnLoad);
			this.Activated += new System.EventHandler(this.OnActivated);
			this.UrlListPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#region Public static

		/// <summary>
		/// Returns the newly created channel, or null when the dialog is cancelled; parent must be
		/// non-null because OK calls ParentChannel.AddChannel.
		/// </summary>
		public static RalneRo.Core.Channel AddChild(IWin32Window owner, RalneRo.Core.Channel parent)
		{
			using (ChannelPropertyForm f = new ChannelPropertyForm())
			{
				f.ParentChannel = parent;
				if (f.ShowDialog(owner) != DialogResult.OK)
					return null;
				return f.Channel;
			}
		}

		public static DialogResult ShowProperty(IWin32Window owner, RalneRo.Core.Channel channel)
		{
			using (ChannelPropertyForm f = new ChannelPropertyForm())
			{
				f.Channel = channel;
				return f.ShowDialog(owner);
			}
		}

		#endregion

		/// <summary>
		/// The parent is checked first, so in create mode the news comes from the channel being
		/// added to.
		/// </summary>
		News News
		{
			get 
			{
				if (ParentChannel != null)
					return ParentChannel.News;
				if (Channel != null)
					return Channel.News;
				return null;
			}
		}

		RalneRo.Core.Channel RootChannel
		{
			get
			{
				RalneRo.Core.News news = News;
				if(news == null)
					return null;
				return news.RootChannel;
			}
		}

		/// <summary>
		/// A non-null Channel means edit mode; otherwise the form is in create mode, where
		/// FillPropertyHtml does nothing.
		/// </summary>
		void OnLoad(object sender, System.EventArgs e)
		{
			if(Channel != null)
			{
				UrlListPanel.Visible = false;
				this.Text = "プロパティ";
				txtTitle.Text = Channel.NameRaw;
				if (Channel.HasUri)
					Url = Channel.Url;
			}
			else
			{
				Html.Visible = false;
				this.Text = "新規作成";
			}
			FillPropertyHtml();
			OnUpdateEnabled(sender, e);
		}

		/// <summary>
		/// Runs on every activation, so switching to a browser and back refreshes the list with its
		/// current addresses.
		/// </summary>
		void OnActivated(object sender, System.EventArgs e)
		{
			if(UrlListPanel.Visible && !AutoDiscover.Checked)
				FillUrlListFromIE();
		}

		void OnUpdateEnabled(object sender, System.EventArgs e)
		{
			// OK is enabled if either field has text, e.g. a title with an empty URL is accepted;
			// both empty disables it.
			bool fEnabled = (Url != null && Url.Length > 0) || txtTitle.Text.Length > 0;
			AutoDiscover.Enabled = bOK.Enabled = fEnabled;
		}
 
		void bOK_Click(object sender, System.EventArgs e)
		{
			RalneRo.Core.Channel channel = this.Channel;
			string name = txtTitle.Text;
			string url = Url;

			if(channel != null)
			{
				channel.Name = name;
				channel.Url = url;
			}
			else
			{
				// When AddChannel returns null, DialogResult is set to None, which keeps the
				// dialog open so the user can correct the input.
				channel = ParentChannel.AddChannel(this, name, url);
				if(channel == null)
				{
					DialogResult = DialogResult.None;
					return;
				}
				this.Channel = channel;
			}
			DialogResult = DialogResult.OK;
		}

		
		string Url
		{
			get{ return txtUrl.Text; }
			set{ txtUrl.Text = value; }
		}

		/// <summary>
		/// Null when the text does not parse as a URI, for example an empty or relative string;
		/// FillUrlByAutoDiscovery then skips the web request.
		/// </summary>
		Uri Uri
		{
			get
			{ 
				try
				{
					return new Uri(Url); 
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Shared by both radio buttons and the rediscover button. The browser mode simply refills
		/// the list. Discovery shows a placeholder message, then adds matching existing channels
		/// before the feeds found at the entered URL. In finally the placeholder is hidden and the
		/// rediscover button shown, even after an error.
		/// </summary>
		void OnAutoDiscovery(object sender, System.EventArgs e)
		{
			if (!AutoDiscover.Checked)
			{
				bRediscover.Visible = false;
				FillUrlListFromIE();
				return;
			}
			Cursor oldCursor = this.Cursor;
			this.Cursor = Cursors.WaitCursor;
			UrlList.BeginUpdate();
			SetHtml("<p>自動検出中です...</p>", true);
			try
			{
				// Lets the wait cursor and placeholder message paint before the blocking network
				// call.
				Application.DoEvents();
				UrlList.Items.Clear();
				FillUrlListFromNews();
				FillUrlByAutoDiscovery();
			}
			catch (FileNotFoundException)
			{
				Application2.ShowError(this, "追加できる URL が見つかりませんでした。");
			}
			catch(Exception ex)
			{
				Application2.ShowError(this, "自動検出中にエラーが発生しました。", ex);
			}
			finally
			{
				bRediscover.Visible = true;
				Html.Visible = false;
				UrlList.EndUpdate();
				this.Cursor = oldCursor;
			}
		}

		void FillUrlListFromNews()
		{
			RalneRo.Core.Channel root = this.RootChannel;
			if(root == null)
				return;
			// try to find a potential RSS channel.
			RalneRo.Core.Channel[] channels = root.FindByNameOrUrl(txtTitle.Text, Url, true);
			foreach(RalneRo.Core.Channel channel in channels)
				AddUrlList(channel.Url);
		}

		void FillUrlByAutoDiscovery()
		{
			Uri uri = this.Uri;
			if(uri == null)
				return;
			using(WebLoader web = new WebLoader(uri))
			{
				// The discovery result is XML whose outline elements carry feed URLs in xmlUrl
				// attributes; AddUrlList(XmlNode) extracts them.
				System.Xml.XmlNode opml = web.RssAutoDiscovery();
				if(opml != null)
					AddUrlList(opml);
			}
		}

		void FillUrlListFromIE()
		{
			if(DisableFillUrlListFromIE)
				return;
			UrlList.BeginUpdate();
			try
			{
				UrlList.Items.Clear();
				// add separately to maintain order.
				NewsContentView view = CommandContext.Current.NewsContentView;
				if(!view.IsRenderedContent)
				{
					string url = view.LocationUrl;
					if(url != null && url.Length > 0)
						AddUrlList(url);
				}
				InternetExplorer[] ies = InternetExplorer.GetInternetExplorers();
				foreach(InternetExplorer ie in ies)
					try 
					{
						try
						{
							AddUrlList(ie.LocationUri);
						}
						catch 
						{
						}
					}
					finally
					{
						ie.Dispose();
					}
			}
			catch(Exception)
			{
				DisableFillUrlListFromIE = true;
			}
			finally
			{
				UrlList.EndUpdate();
			}
		}

		void OnUrlSelected(object sender, System.EventArgs e)
		{
			if(UrlList.SelectedItems.Count > 0)
				Url = UrlList.SelectedItem.ToString();
		}

		void AddUrlList(System.Xml.XmlNode root)
		{
			foreach(System.Xml.XmlNode node in root.SelectNodes("//outline/@xmlUrl"))
				AddUrlList(node.Value);
		}

		/// <summary>
		/// Strings that do not parse as a URI are silently skipped.
		/// </summary>
		void AddUrlList(string url)
		{
			try
			{
				AddUrlList(new Uri(url));
			}
			catch
			{
			}
		}

		/// <summary>
		/// File, UNC and outlook: URIs are excluded. The rest are added in AbsoluteUri form with no
		/// duplicate check.
		/// </summary>
		void AddUrlList(Uri uri)
		{
			if(uri.IsFile || uri.IsUnc)
				return;
			if(uri.Scheme == "outlook")
				return;
			UrlList.Items.Add(uri.AbsoluteUri);
		}

		void FillPropertyHtml()
		{
			RalneRo.Core.Channel channel = this.Channel;
			if(channel == null)
				return;
			StringWriter writer = new StringWriter();
			channel.WriteHtml(writer, true, false);
			SetHtml(writer.GetStringBuilder().ToString(), false);
		}

		/// <summary>
		/// If the control's document is already loaded, the text is applied at once. Otherwise
		/// navigating to a blank page makes DocumentComplete apply it later.
		/// </summary>
		void SetHtml(string html, bool fPanel)
		{
			IsHtmlPanel = fPanel;
			Html.Visible = true;
			HtmlText = html;
			Solveto.Html.HtmlControl control = Html;
			if(control.IsDocumentReady)
				OnDocumentComplete(this, null);
			else
				control.NavigateToBlank();
		}

		void OnDocumentComplete(object sender, HtmlNavigationEventArgs e)
		{
			Solveto.Html.HtmlControl control = Html;
			control.IsPanelStyle = IsHtmlPanel;
			IHTMLElement body = control.Body;
			body.innerHTML = HtmlText;
			IHTMLStyle style = body.style;
			// Panel-style content keeps the default body margin, while property HTML is drawn
			// flush with margin 0.
			style.margin = IsHtmlPanel ? "" : "0";
			control.HtmlDocument.ChangeLinkTarget("_blank");
		}
	}
}
