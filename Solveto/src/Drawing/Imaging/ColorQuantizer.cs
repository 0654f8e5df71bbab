/*
 * Reduces an image to at most 236 colours with an octree. Every pixel from the reader is added
 * along a path chosen by one bit of each channel per level, with leaves at depth 8. After each
 * pixel, the deepest inner nodes are merged until no more than 236 leaves remain. Leaves then get
 * palette indices in depth-first order, and GetIndex walks the same path to turn a pixel into its
 * index.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Solveto.Drawing.Imaging
{
	internal class ColorQuantizer
	{
		private ColorNode Tree;
		private int LeafCount;

		private int MaxColors = 236;
		private int ColorBits = 8;

		/// <summary>
		/// Inner nodes by level 0-7, each level a list chained through Next; the last slot stays
		/// unused, since level 8 holds only leaves.
		/// </summary>
		private ColorNode[] ReducibleNodes = new ColorNode[8+1];


		public ColorQuantizer(BitmapReader reader)
		{
			Add(reader);
		}

		private void Add(BitmapReader reader)
		{
			while(reader.MoveToNextY())
			{
				while(reader.MoveToNextX())
				{
					Add(reader.Color);
					ReduceTree();
				}
			}
		}

		private ColorNode Add(Color color)
		{
			return Add(ref Tree,color,0);
		}

		private ColorNode Add(ref ColorNode node,Color color,int level)
		{
			if(node == null)
				node = CreateNode(level);
			
			if(node.IsLeaf)
			{
				node.PixelCount++;
				node.RedSum	+= color.R;
				node.GreenSum += color.G;
				node.BlueSum += color.B;
				return node;
			}
			else
			{
				int index = ColorNode.IndexOf(color,level);
				return Add(ref node.Child[index],color,level+1);
			}
		}

		private ColorNode CreateNode(int level)
		{
			ColorNode node = new ColorNode();
			// Only nodes at depth ColorBits are leaves; inner nodes are queued for later merging.
			node.IsLeaf = level == ColorBits;
			if(node.IsLeaf)
				LeafCount++;
			else
			{
				node.Next = ReducibleNodes[level];
				ReducibleNodes[level] = node;
			}
			return node;
		}

		void ReduceTree()
		{
			while(LeafCount > MaxColors)
			{
				// Merges from the deepest level that has inner nodes, so the colours combined
				// first differ only in their lowest bits. Once deeper levels are empty, level 0 is
				// taken without a check.
				int i=ReducibleNodes.Length-2;
				while(i>0 && ReducibleNodes[i] == null)
					i--;
				ColorNode node = ReducibleNodes[i];
				ReducibleNodes[i] = node.Next;
				LeafCount -= node.RemoveLeaves();
			}
		}

		class ColorNode
		{
			public bool		IsLeaf;
			public uint		PixelCount;
			public ulong	RedSum,GreenSum,BlueSum;
			public ColorNode Next;
			public ColorNode[] Child = new ColorNode[8];
			public byte		ColorIndex;

			public byte R
			{
				// The average of the summed channel over the node's pixels, truncated.
				get	{return (byte)(RedSum/PixelCount);}
			}

			public byte G
			{
				get	{return (byte)(GreenSum/PixelCount);}
			}

			public byte B
			{
				get	{return (byte)(BlueSum/PixelCount);}
			}

			public Color Color
			{
				get	{return Color.FromArgb(R,G,B);}
			}

			private static byte[] BitIndexToMask = new byte[8]
				{
					0x80,0x40,0x20,0x10,0x08,0x04,0x02,0x01
				};

			public static int IndexOf(Color color,int level)
			{
				int shift = 7-level;
				int mask = BitIndexToMask[level];
				// The green bit counts 4, red 2 and blue 1. Example: R=255, G=0, B=255 at level 0
				// give 0+2+1 = 3.
				int index = ((color.G & mask)>>shift)<<2|
					((color.R & mask)>>shift)<<1|
					((color.B & mask)>>shift);
				return index;
			}

			/// <summary>
			/// Merges all children into this node and makes it a leaf holding their summed pixels.
			/// Returns the number of children minus one, the net loss of leaves, since this node
			/// now counts as one.
			/// </summary>
			public int RemoveLeaves()
			{
				ulong r = 0,g = 0,b = 0;
				int leafCount = 0;
				for(int i=0;i<Child.Length;i++)
				{
					ColorNode node = Child[i];
					if(node != null)
					{
						r += node.RedSum;
						g += node.GreenSum;
						b += node.BlueSum;
						PixelCount += node.PixelCount;
						Child[i] = null;
						leafCount++;
					}
				}
				IsLeaf = true;
				leafCount--;
				RedSum = r;
				GreenSum = g;
				BlueSum = b;
				return leafCount;
			}

			/// <summary>
			/// Leaves are numbered in depth-first order, the same order in which their colours
			/// enter the palette.
			/// </summary>
			public void Fill(Color[] colors,ref byte index)
			{
				if(IsLeaf)
				{
					colors[index] = Color;
					ColorIndex = index;
					index++;
				}
				else
				{
					for(int i=0;i<Child.Length;i++)
					{
						ColorNode node = Child[i];
						if(node != null)
							node.Fill(colors,ref index);
					}
				}
			}

			/// <summary>
			/// Follows the same child path that Add took, so it reaches a leaf for any colour that
			/// was added.
			/// </summary>
			public ColorNode Find(Color color)
			{
				ColorNode node = this;
				int level = 0;
				while(!node.IsLeaf)
				{
					int index = IndexOf(color,level);
					node = node.Child[index];
					level++;
				}
				return node;
			}
		}

		public int ColorCount
		{
			get	{return LeafCount;}
		}

		public ColorPalette CreateColorPalette()
		{
			// Entries left over after the leaves are padded with black; a palette has at least two.
			ColorPalette palette = ColorPalettes.CreateColorPalette(System.Math.Max(ColorCount, 2));
			Fill(palette.Entries);
			return palette;
		}

		void Fill(Color[] colors)
		{
			byte index = 0;
			Tree.Fill(colors,ref index);
			for(int i=index;i<colors.Length;i++)
				colors[i] = Color.Black;
		}

		public byte GetIndex(Color color)
		{
			ColorNode node = Tree.Find(color);
			return node.ColorIndex;
		}

		static void ImagePixelConvert(object sender,ImagePixelEventArgs e)
		{
			e.ByteValue = e.ColorQuantizer.GetIndex(e.Color);
		}

		public static ImagePixelEventHandler ImagePixelConverter = new ImagePixelEventHandler(ImagePixelConvert);
	}
}
