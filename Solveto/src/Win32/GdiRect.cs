/*
 * Mirrors the Win32 RECT layout, four ints in left, top, right, bottom order, converting to
 * System.Drawing.Rectangle and copying to or from unmanaged memory through Marshal.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Solveto.Win32 {
	public struct GdiRect {
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
		private GdiRect(int left, int top, int right, int bottom) {
			Left=left;
			Top=top;
			Right=right;
			Bottom=bottom;
		}
		public static GdiRect FromLTRB(int left, int top, int right, int bottom) {
			return new GdiRect(left, top, right, bottom);
		}
		public GdiRect(Rectangle rect) {
			Left=rect.Left;
			Top=rect.Top;
			Right=rect.Right;
			Bottom=rect.Bottom;
		}
		/// <summary>
		/// Rectangle.FromLTRB derives size from the edges: Left 10, Top 20, Right 30, Bottom 50
		/// gives width 20 and height 30.
		/// </summary>
		public Rectangle ToRectangle() {
			return Rectangle.FromLTRB(Left, Top, Right, Bottom);
		}
		public static GdiRect FromPtr(nint ptr) {
			return (GdiRect)Marshal.PtrToStructure(ptr, typeof(GdiRect));
		}
		public void ToPtr(nint ptr) {
			Marshal.StructureToPtr(this, ptr, true);
		}
		public override string ToString() {
			return "GdiRect{"+Left+","+Top+","+Right+","+Bottom+"}";
		}
	}
}
