/*
 * Writes 8-bit palette indices, one byte per pixel, into a write-only locked bitmap.
 */
using System.Drawing.Imaging;
using System.Drawing;

namespace Solveto.Drawing.Imaging
{
	public unsafe class BitmapWriter : BitmapDataNavigator
	{
		public BitmapWriter(Bitmap bmp) : this(bmp,PixelFormat.Format8bppIndexed)
		{
		}

		public BitmapWriter(Bitmap bmp,PixelFormat format) :
			base(bmp,ImageLockMode.WriteOnly,format,GetStrideX(format))
		{
		}

		private static int GetStrideX(PixelFormat format)
		{
			switch(format)
			{
				case PixelFormat.Format8bppIndexed:
					return 1;
			}
			throw new System.NotSupportedException(format.ToString());
		}

		public void MoveAndWrite(byte value)
		{
			// Moves first and then writes, so the first call in a row fills pixel 0; writing past
			// the row's width throws.
			if(!MoveToNextX())
				throw new System.ArgumentOutOfRangeException("X");
			*Pointer = value;
		}
	}
}
