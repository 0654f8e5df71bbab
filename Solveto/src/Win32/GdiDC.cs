/*
 * Wraps a window device context so callers can draw on a window and blit pixels, keeping the
 * window handle and DC handle as a pair. Each constructor first checks the window handle through
 * SetHWnd, then either asks GetDCEx for a new DC with flags built by GetDC or adopts a caller's
 * non-zero DC. Handle feeds CreateGraphics and the BitBlt overloads, which all end in one static
 * wrapper that turns a false result into Win32Exception. Dispose releases the DC and zeroes both
 * handles.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;

namespace Solveto.Win32
{
	public class GdiDC : IDisposable {
		[Flags]
		enum GetDCExFlags : uint {
			Window			= 0x00000001,
			Cache			= 0x00000002,
			NoResetAttrs	= 0x00000004,
			ClipChildren	= 0x00000008,
			ClipSiblings	= 0x00000010,
			ParentClip		= 0x00000020,
			ExcludeRgn		= 0x00000040,
			IntersectRgn	= 0x00000080,
			ExcludeUpdate	= 0x00000100,
			IntersectUpdate	= 0x00000200,
			LockWindowUpdate= 0x00000400,
			Validate		= 0x00200000,
		}
		[Flags]
		public enum Rop : uint {
			SRCCOPY		= 0x00CC0020,
			SRCPAINT	= 0x00EE0086,
			SRCAND		= 0x008800C6,
			SRCINVERT	= 0x00660046,
			SRCERASE	= 0x00440328,
			NOTSRCCOPY	= 0x00330008,
			NOTSRCERASE	= 0x001100A6,
			MERGECOPY	= 0x00C000CA,
			MERGEPAINT	= 0x00BB0226,
			PATCOPY		= 0x00F00021,
			PATPAINT	= 0x00FB0A09,
			PATINVERT	= 0x005A0049,
			DSTINVERT	= 0x00550009,
			BLACKNESS	= 0x00000042,
			WHITENESS	= 0x00FF0062,
			NOMIRRORBITMAP=0x80000000,
			CAPTUREBLT	= 0x40000000,
		}

		/// <summary>
		/// Both handles are zero after Dispose; a non-zero hdc is what Dispose treats as a held DC.
		/// </summary>
		nint hwnd;
		nint hdc;

		[DllImport("user32", SetLastError=true)]
		private static extern nint GetDCEx(nint hWnd, nint hrgnClip, GetDCExFlags flags);
		[DllImport("user32", SetLastError=true)]
		private static extern int ReleaseDC(nint hWnd, nint hDC);

		[DllImport("gdi32", SetLastError=true, EntryPoint="BitBlt")]
		private static extern bool UnsafeBitBlt(nint hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, nint hdcSrc, int nXSrc, int nYSrc, Rop dwRop);

		public GdiDC(nint hWnd) : this(hWnd, false) {
		}
		public GdiDC(nint hWnd, bool fWindow) {
			SetHWnd(hWnd);
			GetDC(fWindow, IntPtr.Zero);
		}
		/// <summary>
		/// Adopts an existing DC without calling GetDCEx; a zero hdc is rejected after the window
		/// handle has been checked.
		/// </summary>
		public GdiDC(nint hWnd, nint hdc) {
			SetHWnd(hWnd);
			if(hdc==IntPtr.Zero) {
				throw new ArgumentNullException("hdc");
			}
			this.hdc=hdc;
		}
		public GdiDC(nint hWnd, bool fWindow, nint hrgnClip) {
			SetHWnd(hWnd);
			GetDC(fWindow, hrgnClip);
		}
		/// <summary>
		/// A second call finds hdc already zero and does nothing.
		/// </summary>
		public void Dispose() {
			if(hdc!=IntPtr.Zero) {
				ReleaseDC(hwnd, hdc);
				hwnd=IntPtr.Zero;
				hdc=IntPtr.Zero;
			}
		}
		private void SetHWnd(nint hWnd) {
			if(hWnd==IntPtr.Zero) {
				throw new ArgumentNullException("hWnd");
			}
			hwnd=hWnd;
		}
		public nint Handle {
			get {
				return hdc;
			}
		}
		private void GetDC(bool fWindow, nint hrgnClip) {
			// ClipChildren and ClipSiblings keep drawing out of child and overlapping sibling
			// windows; Window widens the DC from the client area to the whole window.
			GetDCExFlags flags=GetDCExFlags.ClipChildren|GetDCExFlags.ClipSiblings|GetDCExFlags.ParentClip;
			if(fWindow) {
				flags|=GetDCExFlags.Window;
			}
			// IntersectRgn is added only for a non-zero region.
			if(hrgnClip!=IntPtr.Zero) {
				flags|=GetDCExFlags.IntersectRgn;
			}
			GetDC(hrgnClip, flags);
		}
		private void GetDC(nint hrgnClip, GetDCExFlags flags) {
			if(hwnd==IntPtr.Zero) {
				throw new ArgumentNullException("hWnd");
			}
			hdc=GetDCEx(hwnd, hrgnClip, flags);
			// GetDCEx returns zero on failure; because the import sets SetLastError, the
			// parameterless Win32Exception picks up that error code.
			if(hdc==IntPtr.Zero) {
				throw new Win32Exception();
			}
		}
		public Graphics CreateGraphics() {
			return Graphics.FromHdc(Handle);
		}
		[Obsolete]
		public static GdiDC FromHWnd(nint hWnd) {
			return new GdiDC(hWnd);
		}
		[Obsolete]
		public static GdiDC FromHWnd(nint hWnd, bool fWindow) {
			return new GdiDC(hWnd, fWindow);
		}
		[Obsolete]
		public static GdiDC FromHWndWithClip(nint hWnd, bool fWindow, nint hrgnClip) {
			return new GdiDC(hWnd, fWindow, hrgnClip);
		}

		/// <summary>
		/// Copies within this same DC, always with SRCCOPY: bounds (0,0,100,20) with ptSource
		/// (0,10) moves a 100x20 strip up by ten pixels.
		/// </summary>
		public void BitBlt(Rectangle bounds, Point ptSource) {
			BitBlt(bounds, this, ptSource);
		}
		public void BitBlt(Rectangle bounds, GdiDC source, Point ptSource) {
			BitBlt(Handle, bounds.Left, bounds.Top, bounds.Width, bounds.Height, source.Handle, ptSource.X, ptSource.Y, Rop.SRCCOPY);
		}
		public static void BitBlt(nint hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, nint hdcSrc, int nXSrc, int nYSrc, Rop dwRop) {
			if(!UnsafeBitBlt(hdcDest, nXDest, nYDest, nWidth, nHeight, hdcSrc, nXSrc, nYSrc, dwRop)) {
				throw new Win32Exception();
			}
		}
	}
}
