/*
 * Locks a bitmap's pixel data in a requested pixel format and walks it with raw pointers, row by
 * row and then pixel by pixel, for the reader and writer subclasses. Callers call MoveToNextY,
 * then MoveToNextX until it returns false, and repeat until MoveToNextY returns false; Pointer
 * then addresses the current pixel. Dispose unlocks the bits and disposes any bitmap the navigator
 * made itself.
 */
using System.Drawing.Imaging;
using System.Drawing;

namespace Solveto.Drawing.Imaging
{
	public unsafe class BitmapDataNavigator : System.IDisposable
	{
		protected Bitmap Bitmap;
		private readonly bool OwnBitmap;
		private BitmapData BitmapData;
		/// <summary>
		/// PointerX0 tracks the start of the current row; StrideX is bytes per pixel and StrideY
		/// bytes per row.
		/// </summary>
		protected byte* Pointer,PointerX0;
		protected int StrideX,StrideY;
		protected int X,Y,Width,Height;

		protected BitmapDataNavigator(ImageEditor ied,ImageLockMode mode,
			PixelFormat format,int strideX)
		{
			Image image = ied.ImageOrThrow;
			Bitmap bmp = image as Bitmap;
			OwnBitmap = false;
			if(bmp == null)
			{	// we need a bitmap, otherwise bmp.LockBits() will throw an exception
				bmp = ied.CreateBitmap(format,true);
				OwnBitmap = true;
			}
			Initialize(bmp,mode,format,strideX);
		}

		protected BitmapDataNavigator(Bitmap bmp,ImageLockMode mode,
			PixelFormat format,int strideX)
		{
			OwnBitmap = false;
			Initialize(bmp,mode,format,strideX);
		}

		private void Initialize(Bitmap bmp,ImageLockMode mode,
			PixelFormat format,int strideX)
		{
			Bitmap = bmp;
			Width = Bitmap.Width;
			Height = Bitmap.Height;
			Rectangle rr = new Rectangle(0,0,Width,Height);
			BitmapData = Bitmap.LockBits(rr,mode,format);
			StrideX = strideX;
			Reset();
		}

		public void Dispose()
		{
			if(BitmapData != null)
			{
				Bitmap.UnlockBits(BitmapData);
				BitmapData = null;
			}
			if(OwnBitmap)
			{
				Bitmap.Dispose();
				Bitmap = null;
			}
		}

		public void Reset()
		{
			PointerX0 = (byte*)BitmapData.Scan0.ToPointer();
			StrideY = BitmapData.Stride;
			if(StrideY < 0)
			{	// negative stride: bitmap is organized in increasing Y from bottom to top
				// adjust start pointer and set a positive stride:
				PointerX0 += StrideY*(Height-1);
				StrideY = -StrideY;
			}
			// Both pointers start one step before the first row and pixel, so the first
			// MoveToNextY and MoveToNextX land on row 0 and pixel 0.
			X = Y = -1;
			PointerX0 -= StrideY;
		}

		public bool MoveToNextY()
		{
			Y++;
			if(Y >= Height)
			{
				Pointer = null;
				return false;	// done
			}
			PointerX0 += StrideY;
			// Placed one pixel before the row start, ready for the first MoveToNextX.
			Pointer = PointerX0-StrideX;
			X = -1;
			return true;
		}

		public bool MoveToNextX()
		{
			X++;
			if(X >= Width)
			{
				Pointer = null;
				return false;	// done
			}
			Pointer += StrideX;
			return true;
		}

		public ColorPalette ColorPalette
		{
			get	{return Bitmap.Palette;}
		}
	}
}
