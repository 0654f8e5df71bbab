/*
 * Provides a tree node that builds its children only when they are needed. Until then it holds a
 * single placeholder child, so the node can still be expanded. EnsureChildNodes swaps that
 * placeholder for the real children from the abstract FillChildNodes, and RefreshChildNodes
 * collapses the node back to the placeholder. The static FindNode walks a path of node texts and
 * fills each node it passes through.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	public abstract class DelayedTreeNode: TreeNode
	{
		/// <summary>
		/// The constructor calls RefreshChildNodes, which reads the virtual MayHaveChildren before
		/// a subclass constructor body has run. The protected constructor with false skips that
		/// call.
		/// </summary>
		public DelayedTreeNode(string name): this(name, true)
		{
		}

		protected DelayedTreeNode(string name, bool fRefreshChildNodes): base(name)
		{
			if (fRefreshChildNodes)
				RefreshChildNodes();
		}

		public virtual void RefreshImage()
		{
		}

		public void Add(DelayedTreeNode node)
		{
			Nodes.Add(node);
			node.RefreshImage();
		}

		/// <summary>
		/// Collapsing first keeps an expanded node from showing an empty list while the placeholder
		/// returns.
		/// </summary>
		public void RefreshChildNodes()
		{
			Collapse();
			TreeNodeCollection nodes = Nodes;
			nodes.Clear();
			if (MayHaveChildren) 
				nodes.Add(new DelayedDummyNode());
		}

		/// <summary>
		/// Acts only while the sole child is the placeholder, so repeat calls do nothing. The
		/// placeholder is cleared before filling, so a FillChildNodes that throws leaves the node
		/// with no children.
		/// </summary>
		public void EnsureChildNodes()
		{
			if (!IsDummyChild)
				return;
			Nodes.Clear();
			FillChildNodes();
		}

		private bool IsDummyChild
		{
			get
			{
				TreeNodeCollection nodes = Nodes;
				if (nodes.Count != 1)
					return false;
				return nodes[0] is DelayedDummyNode;
			}
		}

		protected abstract void FillChildNodes();

		protected virtual bool MayHaveChildren
		{
			get
			{
				return true;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string[] FullPathList
		{
			get
			{
				return GetFullPathList(this);
			}
		}

		/// <summary>
		/// Lists texts from the root down, so node "c" under "b" under root "a" gives
		/// ["a","b","c"]. A null node gives an empty array.
		/// </summary>
		public static string[] GetFullPathList(TreeNode node)
		{
			ArrayList list = new ArrayList();
			while (node != null)
			{
				list.Add(node.Text);
				node = node.Parent;
			}
			list.Reverse();
			return (string[])list.ToArray(typeof(string));
		}

		public TreeNode FindNode(string path)
		{
			return FindNode(Nodes, path);
		}

		public TreeNode FindNode(string[] path)
		{
			return FindNode(Nodes, path);
		}

		/// <summary>
		/// Both separator characters split the path. An empty segment, as in "a//b", must match a
		/// node whose text is empty.
		/// </summary>
		public static TreeNode FindNode(TreeNodeCollection nodes, string path)
		{
			string[] ss = path.Split(Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar);
			return FindNode(nodes, ss);
		}

		/// <summary>
		/// Each segment is matched only among the children of the previous match, and the first
		/// equal text wins. An empty path returns null.
		/// </summary>
		public static TreeNode FindNode(TreeNodeCollection nodes, string[] path)
		{
			TreeNode foundNode = null;
			foreach (string p in path)
			{
				TreeNode parentNode = foundNode;
				foreach (TreeNode node in nodes)
				{
					if (node.Text == p)
					{
						foundNode = node;
						DelayedTreeNode dn = foundNode as DelayedTreeNode;
						if (dn != null)
							dn.EnsureChildNodes();
						nodes = foundNode.Nodes;
						break;
					}
				}
				// A segment that names no node finds nothing.
				if (foundNode == parentNode)
					return null;
			}
			return foundNode;
		}

		private class DelayedDummyNode: TreeNode
		{
		}
	}
}
