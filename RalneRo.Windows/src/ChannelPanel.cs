/*
 * A user control that fills itself with one docked, drag-enabled, label-editable ChannelTreeView.
 * The CommandContext set on the panel is passed on to that tree view, and News is read through the
 * context, so it is null until a context is assigned.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Solveto.Windows.Forms;
using RalneRo.Core;

namespace RalneRo.Windows
{
	public class ChannelPanel : UserControl
	{
		public ChannelTreeView TreeView;

		#region 必要
		private System.ComponentModel.Container components = null;


		public ChannelPanel()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) 
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.TreeView = new ChannelTreeView();
			this.SuspendLayout();
			// 
			// TreeView
			// 
			this.TreeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TreeView.ImageIndex = -1;
			this.TreeView.Name = "TreeView";
			this.TreeView.SelectedImageIndex = -1;
			this.TreeView.Size = new System.Drawing.Size(150, 150);
			this.TreeView.TabIndex = 0;
			this.TreeView.AllowDrop = true;
			this.TreeView.LabelEdit = true;
			// 
			// ChannelPanel
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.TreeView});
			this.Name = "ChannelPanel";
			this.ResumeLayout(false);

		}
		#endregion

		[DefaultValue(null)]
		public CommandContext CommandContext
		{
			get { return _CommandContext; }
			set
			{
				_CommandContext = value;
				// Setting the context here keeps the panel and its tree view on the same context,
				// so the tree needs no separate setup.
				TreeView.CommandContext = value;
			}
		}
		private CommandContext _CommandContext;

		public News News
		{
			get { return this.CommandContext == null ? null : this.CommandContext.News; }
		}
	}
}
