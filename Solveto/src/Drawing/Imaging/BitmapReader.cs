/*
 * Reads 32-bit ARGB pixels from a read-only locked bitmap, and can stream a whole image through a
 * per-pixel converter into a BitmapWriter.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Solveto.Drawing.Imaging
{
	public unsafe class BitmapReader : BitmapDataNavigator
	{
		public BitmapReader(ImageEditor ied) : this(ied,PixelFormat.Format32bppArgb)
		{
		}
		
		public BitmapReader(ImageEditor ied,PixelFormat format) :
			base(ied,ImageLockMode.ReadOnly,format,GetStrideX(format))
		{
		}

		public BitmapReader(Bitmap bmp) : this(bmp,PixelFormat.Format32bppArgb)
		{
		}
		public BitmapReader(Bitmap bmp,PixelFormat format) :
			base(bmp,ImageLockMode.ReadOnly,format,GetStrideX(format))
		{
		}

		private static int GetStrideX(PixelFormat format)
		{
			switch(format)
			{
				case PixelFormat.Format32bppArgb:
					return 4;
			}
			throw new System.NotSupportedException(format.ToString());
		}

		public Color Color
		{
			// Reads the four bytes at Pointer as one ARGB value, so it is only valid after
			// MoveToNextX returned true.
			get	{return Color.FromArgb(*(int*)Pointer);}
		}

		public void WriteTo(BitmapWriter writer,ImagePixelEventHandler converter,ImagePixelEventArgs e)
		{
			ColorPalette palette = writer.ColorPalette;
			e.MaxColors = palette.Entries.Length;
			// Reader and writer advance together, one row and one pixel at a time. The converter
			// sets e.ByteValue from e.Color, and that byte is written to the matching position.
			while(MoveToNextY())
			{
				writer.MoveToNextY();
				while(MoveToNextX())
				{
					e.Color = Color;
					converter(this,e);
					writer.MoveAndWrite(e.ByteValue);
				}
			}
		}
	}
}
