/*
 * Extends TreeView to drive DelayedTreeNode loading. Children are filled just before a node
 * expands. RefreshTree resets every top-level node to its placeholder and then walks back to the
 * previously selected path, which refills only the nodes along it. Selection can be read and set
 * as a path of node texts.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	public class DelayedTreeView: TreeView
	{
		public DelayedTreeView()
		{
			InitializeComponent();
		}

		[DefaultValue(false)]
		public bool ExpandOnSelect
		{
			get
			{
				return autoExpand;
			}
			set
			{
				autoExpand = value;
			}
		}

		private void InitializeComponent()
		{
			FullRowSelect = true;
			HideSelection = false;
			ImageIndex = -1;
			SelectedImageIndex = -1;
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string[] SelectedFullPath
		{
			get
			{
				return DelayedTreeNode.GetFullPathList(SelectedNode);
			}
			set
			{
				// A path that matches no node, or the node already selected, leaves the selection
				// unchanged.
				TreeNode node = FindNode(value);
				if (node == null || node == SelectedNode)
					return;
				SelectedNode = node;
			}
		}

		public void RefreshTree(object source, EventArgs e)
		{
			RefreshTree();
		}

		public void RefreshTree()
		{
			// In the designer no nodes are rebuilt.
			if (Site != null && Site.DesignMode)
				return;
			BeginUpdate();
			try
			{
				// The image list is emptied before each top-level node's RefreshImage runs.
				if (ImageList != null)
					ImageList.Images.Clear();
				// The path must be read before the reset, because RefreshChildNodes throws away
				// the nodes that hold the selection.
				string[] cp = this.SelectedFullPath;
				foreach (TreeNode node in Nodes)
				{
					DelayedTreeNode dn = node as DelayedTreeNode;
					if (dn == null)
						continue;
					dn.RefreshImage();
					dn.RefreshChildNodes();
				}
				
				if (cp != null)
				{
					// With nothing selected, cp is an empty array rather than null. FindNode then
					// returns null and the selection stays empty.
					SelectedFullPath = cp;
					TreeNode node = SelectedNode;
					if (node!=null)
						node.Expand();
				}
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Filling before the base call lets the expansion show the real children instead of the
		/// placeholder.
		/// </summary>
		protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
		{
			EnsureChildNodes(e.Node);
			base.OnBeforeExpand (e);
		}

		protected override void OnAfterSelect(TreeViewEventArgs e)
		{
			if (ExpandOnSelect && e.Action == TreeViewAction.ByMouse)
			{
				TreeNode node = e.Node;
				if (node != null)
					node.Expand();
			}
			base.OnAfterSelect (e);
		}


		/// <summary>
		/// Each node is filled before its Nodes are walked, so the recursion reaches the freshly
		/// made children and loads the whole tree.
		/// </summary>
		public void EnsureAllChildNodes()
		{
			BeginUpdate();
			try
			{
				EnsureChildNodes(Nodes);
			}
			finally
			{
				EndUpdate();
			}
		}

		private static void EnsureChildNodes(TreeNodeCollection nodes)
		{
			foreach (TreeNode tn in nodes)
			{
				EnsureChildNodes(tn);
				EnsureChildNodes(tn.Nodes);
			}
		}

		private static void EnsureChildNodes(TreeNode node)
		{
			DelayedTreeNode dn = node as DelayedTreeNode;
			if (dn != null)
			{
				// A node whose filling throws gets its placeholder back, to be filled on a later
				// expansion, and the walk carries on with the rest.
				try
				{dn.EnsureChildNodes();}
				catch (Exception) {dn.RefreshChildNodes();}
			}
		}

		public TreeNode FindNode(string path)
		{
			return DelayedTreeNode.FindNode(Nodes, path);
		}

		public TreeNode FindNode(string[] path)
		{
			return DelayedTreeNode.FindNode(Nodes, path);
		}

		private System.ComponentModel.IContainer components;

		private bool autoExpand = false;
	}
}
