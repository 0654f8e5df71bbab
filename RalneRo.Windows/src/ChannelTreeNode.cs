/*
 * Tree node wrapping a Channel, whose children are built lazily through the base class's
 * FillChildNodes and MayHaveChildren. OnChannelChanged derives text and icon from the channel type
 * and refreshes children. Check boxes mirror whatever flag bits the owning ChannelTreeView's Flags
 * selects: LoadFlags reads them, and SaveFlags writes them back down the subtree.
 * EnsureCheckedConsistency keeps a checked node exclusive with its ancestors and descendants.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Solveto.Windows.Forms;
using RalneRo.Core;

namespace RalneRo.Windows
{
	/// <summary>
	/// Channel を保持する TreeNode
	/// </summary>
	public class ChannelTreeNode: DelayedTreeNode
	{
		public readonly Channel Channel;

		public ChannelTreeNode(Channel channel): base(channel.Name, false)
		{
			this.Channel = channel;
			this.OnChannelChanged();
		}

		#region Accessors

		/// <summary>
		/// Only usable once the node is attached to a ChannelTreeView; detached, TreeView is null.
		/// </summary>
		private News News
		{
			get { return ((ChannelTreeView)TreeView).News; }
		}

		#endregion

		#region Static Public Methods

		public static Channel ChannelFromNode(TreeNode node)
		{
			ChannelTreeNode ctn = node as ChannelTreeNode;
			return ctn == null ? null : ctn.Channel;
		}
		#endregion

		public void OnChannelChanged()
		{
			Text = this.Channel.Name;
			switch (this.Channel.ChannelType)
			{
				// Folder and Error channels share the folder icon; any unlisted type throws
				// NotSupportedException.
				case ChannelType.Folder:
				case ChannelType.Error:
					ImageIndex = SelectedImageIndex = CommandContext.ImageFolder;
					break;
				case ChannelType.Uri:
					ImageIndex = SelectedImageIndex = CommandContext.ImageUriDisabled;
					break;
				case ChannelType.Subscribe:
					// Subscribed channels show a different icon depending on whether they have
					// children.
					ImageIndex = SelectedImageIndex = Channel.HasChildren ? CommandContext.ImageUriFolder : CommandContext.ImageUri;
					break;
				case ChannelType.Filter:
					ImageIndex = SelectedImageIndex = CommandContext.ImageSearch;
					break;
				default:
					throw new NotSupportedException("ChannelType." + Channel.ChannelType);
			}
			this.RefreshChildNodes();
		}

		NewsDataSet.ChannelRow ChannelRow
		{
			get { return Channel == null ? null : Channel.ChannelRow; }
		}

		/// <summary>
		/// Builds children first if needed, and matches by channel Id rather than by object
		/// identity.
		/// </summary>
		protected ChannelTreeNode FindChild(Channel channel)
		{
			this.EnsureChildNodes();
			foreach(TreeNode node in Nodes)
			{
				ChannelTreeNode ctn = node as ChannelTreeNode;
				if(ctn != null && ctn.Channel.Id == channel.Id)
					return ctn;
			}
			return null;
		}

		protected override void FillChildNodes()
		{
			Nodes.Clear();
			Channel[] channels = this.Channel.ChildChannels;
			foreach( Channel channel in channels )
			{
				ChannelTreeNode ctn = new ChannelTreeNode(channel);
				Nodes.Add(ctn);
				// Flags load after Add because FlagsMask reads the owning tree view, which is null
				// before attachment and would yield mask 0.
				ctn.LoadFlags();
			}
		}

		protected override bool MayHaveChildren 
		{
			get { return Channel.HasChildren; }
		}

		public void LoadFlags()
		{
			// Checked when any masked bit is set; e.g. mask 4 with flags 6 gives 6 & 4 = 4, so
			// checked.
			Checked = (ChannelRow.Flags & (int)FlagsMask) != 0;
		}

		public static void LoadFlags(TreeNodeCollection nodes)
		{
			foreach(TreeNode tn in nodes)
			{
				ChannelTreeNode ctn = tn as ChannelTreeNode;
				if(ctn != null)
					ctn.LoadFlags();
			}
		}

		public void SaveFlags()
		{
			Channel.Flags flags = this.FlagsMask;
			// A zero mask writes nothing and also stops recursion into children.
			if(flags == 0) return;
			Channel.SetFlags(flags, Checked);
			SaveFlags(Nodes);
		}

		public static void SaveFlags(TreeNodeCollection nodes)
		{
			foreach(TreeNode tn in nodes)
			{
				ChannelTreeNode ctn = tn as ChannelTreeNode;
				if(ctn != null)
					ctn.SaveFlags();
			}
		}

		private Channel.Flags FlagsMask
		{
			get 
			{ 
				ChannelTreeView ctr = TreeView as ChannelTreeView;
				return ctr == null ? 0 : ctr.Flags;
			}
		}

		/// <summary>
		/// Above zero while this node is setting its children's check state, letting descendants
		/// tell that the change came from this ancestor.
		/// </summary>
		int IsInCheckChildNodes;

		/// <summary>
		/// For a checked node, all descendants are unchecked recursively. Each ancestor is then
		/// unchecked, except one whose own CheckChildNodes is running. For example, checking C
		/// under B under A unchecks C's subtree, then B and A.
		/// </summary>
		public void EnsureCheckedConsistency()
		{
			if (!Checked)
				return;
			CheckChildNodes(false, true);

			for (ChannelTreeNode node = (ChannelTreeNode)Parent; node != null; node = (ChannelTreeNode)node.Parent)
			{
				if (node.IsInCheckChildNodes == 0)
					node.Checked = false;
			}
		}

		void CheckChildNodes(bool value, bool fRecursive)
		{
			Interlocked.Increment(ref IsInCheckChildNodes);
			try
			{
				EnsureChildNodes();
				foreach (ChannelTreeNode node in Nodes)
				{
					if (node.Checked != value)
					{
						node.Checked = value;
						// Expands the tree so each changed node is visible.
						node.EnsureVisible();
					}
					if (fRecursive)
						node.CheckChildNodes(value, fRecursive);
				}
			}
			finally
			{
				Interlocked.Decrement(ref IsInCheckChildNodes);
			}
		}
	}
}
