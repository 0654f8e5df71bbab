/*
 * Supplies three 8-bit palettes (Windows default, grayscale and a web palette), each built on
 * first use and then cached. For each palette there is a per-pixel converter that picks a byte
 * index into it. Palettes are taken from the Palette of a 1x1 bitmap in an indexed format.
 */
using System.Drawing.Imaging;
using System.Drawing;

namespace Solveto.Drawing.Imaging
{
	internal class ColorPalettes
	{
		private ColorPalettes() {}

		private static ColorPalette _windows;

		public static ColorPalette WindowsDefault
		{
			get
			{
				if(_windows == null)
					_windows = CreateColorPalette(PixelFormat.Format8bppIndexed);
				return _windows;
			}
		}

		/// <summary>
		/// Takes the nearest colour of the Windows default palette.
		/// </summary>
		private static void ConvertToWindows(object sender,ImagePixelEventArgs e)
		{
			Color[] entries = WindowsDefault.Entries;
			// Picks the nearest colour by squared RGB distance, ignoring alpha. On a tie the lower
			// index wins, because only a strictly smaller distance replaces the best.
			int best = int.MaxValue;
			for(int i=0;i<entries.Length;i++)
			{
				int r = entries[i].R-e.Color.R, g = entries[i].G-e.Color.G, b = entries[i].B-e.Color.B;
				int d = r*r+g*g+b*b;
				if(d < best)
				{
					best = d;
					e.ByteValue = (byte)i;
				}
			}
		}

		private static void ConvertToGrayScale(object sender,ImagePixelEventArgs e)
		{
			e.ByteValue = e.ColorLuminanceByte;
		}

		private static ColorPalette _grayScale;

		public static ColorPalette GrayScale
		{
			get
			{
				if(_grayScale == null)
					_grayScale = CreateGrayScaleColorPalette(256);
				return _grayScale;
			}
		}

		private static ColorPalette CreateGrayScaleColorPalette(int nColors)
		{
			ColorPalette palette = CreateColorPalette(nColors);
			for(int i=0;i<nColors;i++)
			{
				// Spreads the grays evenly from 0 to 255; with 256 colours, g equals i.
				int g = i*255 / (nColors-1);
				palette.Entries[i] = Color.FromArgb(255,g,g,g);
			}
			return palette;
		}

		private static void ConvertToWeb(object sender,ImagePixelEventArgs e)
		{
			Color color = e.Color;
			// Mostly transparent pixels map to entry 216, the Transparent entry of the web
			// palette.
			if(color.A < 128)
			{
				e.ByteValue = 216;
				return;
			}
			// Rounds each channel to the nearest of six levels 0, 51, ..., 255: 0-25 gives 0,
			// 26-76 gives 1, and 230-255 gives 5.
			int r = (color.R+25) / 51;
			int g = (color.G+25) / 51;
			int b = (color.B+25) / 51;
			byte clr = (byte)(((r*6)+g)*6+b);
			// The palette runs from high levels to low, so the index is reversed: white gives clr
			// 215 and index 0, while black gives clr 0 and index 215.
			e.ByteValue = (byte)(215-clr);
		}

		private static ColorPalette _web;

		public static ColorPalette Web
		{
			get
			{
				if(_web == null)
					_web = CreateWebColorPalette();
				return _web;
			}
		}

		private static ColorPalette CreateWebColorPalette()
		{
			ColorPalette palette = CreateColorPalette(PixelFormat.Format8bppIndexed);
			int j = 0;
			// Builds a 6x6x6 cube in entries 0-215, puts Transparent at 216 and fills the rest
			// with black.
			for(int r=5;r>=0;r--)
				for(int g=5;g>=0;g--)
					for(int b=5;b>=0;b--)
						palette.Entries[j++] = Color.FromArgb(255,r*51,g*51,b*51);
			palette.Entries[j++] = Color.Transparent;
			for(;j<256;j++)
				palette.Entries[j] = Color.Black;
			return palette;
		}

		internal static ColorPalette CreateColorPalette(int nColors)
		{
			// Picks the smallest indexed format that holds nColors: 2 gives 1 bpp, 3-16 gives 4
			// bpp, and 17-256 gives 8 bpp.
			if(nColors <= 1 || nColors > 256)
				throw new System.ArgumentOutOfRangeException("nColors");
			if(nColors > 16)
				return CreateColorPalette(PixelFormat.Format8bppIndexed);
			if(nColors > 2)
				return CreateColorPalette(PixelFormat.Format4bppIndexed);
			return CreateColorPalette(PixelFormat.Format1bppIndexed);
		}

		private static ColorPalette CreateColorPalette(PixelFormat format)
		{
			using(Bitmap bmp = new Bitmap(1,1,format))
				return bmp.Palette;
		}

		public static ImagePixelEventHandler ImagePixelConverterToGrayScale = new ImagePixelEventHandler(ConvertToGrayScale);
		public static ImagePixelEventHandler ImagePixelConverterToWeb = new ImagePixelEventHandler(ConvertToWeb);
		public static ImagePixelEventHandler ImagePixelConverterToWindows = new ImagePixelEventHandler(ConvertToWindows);
	}
}
