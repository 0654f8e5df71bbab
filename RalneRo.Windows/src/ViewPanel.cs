/*
 * A user control that stacks a news list above a content preview, with a splitter between them,
 * and switches between a list mode and a web mode. Setting CommandContext passes it to both views
 * and follows the news options' FlagsChanged event, so the mode tracks the user's list-view
 * option. Web mode hides the list and splitter and makes the preview show multiple items.
 * ScrollToNext pages the preview, then either renders it or moves to the next item.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using RalneRo;
using RalneRo.Core;

namespace RalneRo.Windows
{
	public class ViewPanel : UserControl
	{
		public NewsContentView Preview;
		private Splitter Splitter;
		private NewsListView ListView;
		
		public ViewPanel()
		{
			InitializeComponent();
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ListView = new NewsListView();
			this.Preview = new NewsContentView();
			this.Splitter = new Splitter();
			this.SuspendLayout();
			// 
			// ListView
			// 
			this.ListView.AllowColumnReorder = true;
			this.ListView.Dock = DockStyle.Top;
			this.ListView.Name = "ListView";
			this.ListView.Size = new System.Drawing.Size(400, 200);
			this.ListView.TabIndex = 0;
			this.ListView.View = System.Windows.Forms.View.Details;
			// 
			// Preview
			// 
			this.Preview.Dock = DockStyle.Fill;
			this.Preview.Location = new System.Drawing.Point(0, 200);
			this.Preview.Name = "Preview";
			this.Preview.Size = new System.Drawing.Size(400, 200);
			this.Preview.TabIndex = 1;
			// 
			// Splitter
			// 
			this.Splitter.Dock = DockStyle.Top;
			this.Splitter.Location = new System.Drawing.Point(0, 200);
			this.Splitter.Name = "Splitter";
			this.Splitter.Size = new System.Drawing.Size(400, 3);
			this.Splitter.TabIndex = 2;
			this.Splitter.TabStop = false;
			// 
			// ViewPanel
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.Splitter, this.Preview, this.ListView});
			this.Name = "ViewPanel";
			this.Size = new System.Drawing.Size(400, 400);
			this.ResumeLayout(false);

		}
		#endregion

		private CommandContext _CommandContext;
		
		[DefaultValue(null)]
		public CommandContext CommandContext
		{
			get {return _CommandContext;}
			set {
				// News is read through CommandContext, so the old handler must be detached before
				// the field changes.
				if (News != null)
					News.UserOptions.FlagsChanged -= new EventHandler(OnViewModeChanged);
				_CommandContext = value;
				if (!IsWebView)
					ListView.CommandContext = CommandContext;
				Preview.CommandContext = CommandContext;
				if (News != null)
				{
					News.UserOptions.FlagsChanged += new EventHandler(OnViewModeChanged);
					// Applies the current option at once instead of waiting for the next flag
					// change.
					OnViewModeChanged(this, EventArgs.Empty);
				}
			}
		}
		
		public News News
		{
			get {return (CommandContext == null) ? null : CommandContext.News;}
		}
		
		// Kept apart from ListView.Visible, which reads false while the panel is not shown.
		private bool _IsWebView;
		public bool IsWebView
		{
			get {return _IsWebView;}
			set
			{
				if (IsWebView == value) return;
				_IsWebView = value;
				ListView.Visible = Splitter.Visible = !value;
				// The hidden list gets a null context.
				ListView.CommandContext = value ? null : CommandContext;
				Preview.ShowMultipleItems = value;
			}
		}
	
		private void OnViewModeChanged(object sender, EventArgs e)
		{
			IsWebView = !News.UserOptions.IsListView;
		}
		
		public void EnsureNewsItemListIsVisible(object sender, EventArgs e)
		{
			if (!IsWebView) return;
			if (Preview.IsRenderedContent) return;
			CommandContext.OnSelectedChannelChanged();
		}
		
		public bool ScrollToNext()
		{
			// returns true if success
			if (Preview.ScrollPage(true)) return true;
			if (IsWebView)
			{
				if (Preview.IsRenderedContent) return false;
				if (News.NewsItemView.Count == 0) return false;
				Preview.UpdatePreview();
				return true;
			}
			else
			{
				// Resets the preview before the selection moves, so the next item opens at its
				// top.
				Preview.ScrollToTop();
				return CommandContext.MoveToNext();
			}
		}
	}
}
