/*
 * Holds a raw window handle so it can be passed where IWin32Window is required, and groups Win32
 * window constants with two static helpers. TrackMouseEvent builds a TRACKMOUSEEVENT asking for
 * hover and leave notifications, optionally for the non-client area or as a cancellation, and
 * throws Win32Exception when the request fails. ShowAnimate tries AnimateWindow and falls back to
 * setting Control.Visible when the call fails or throws. The enums mirror Win32 message numbers,
 * window styles, hit-test codes and animation flags so callers can compare raw message fields
 * without casting magic numbers.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using System.Security.Permissions;

namespace Solveto.Win32 {
    public class Win32Window : IWin32Window {
        #region nested types
        /// <summary>
        /// Values are Win32 window message numbers, compared against Message.Msg after a cast; the
        /// set is partial, so any message not listed has no named member.
        /// </summary>
        public enum MessageType {
            Activate                                                        = 0x0006,
            SetFocus                                                        = 0x0007,
            KillFocus                                                       = 0x0008,
            QueryEndSession                                                 = 0x0011,
            EndSession                                                      = 0x0016,
            ActivateApp                                                     = 0x001C,
            CopyData                                                        = 0x004A,
            NCCalcSize                                                      = 0x0083,
            NCHitTest                                                       = 0x0084,
            NCPaint                                                         = 0x0085,
            NCActivate                                                      = 0x0086,
            NCMouseMove                                                     = 0x00A0,
            NCLeftButtonDown                                                = 0x00A1,
            NCLeftButtonUp                                                  = 0x00A2,
			KeyDown															= 0x0100,
            SysCommand                                                      = 0x0112,
            DeviceChange                                                    = 0x0219,
            HotKey                                                          = 0x0312,

            /// <summary>
            /// These four messages are what a TrackMouseEvent request produces: the client pair
            /// after a plain request, the NC pair (0x02A0 and 0x02A2) when fNonClient was set.
            /// </summary>
            MouseHover                                                      = 0x02A1,
            MouseLeave                                                      = 0x02A3,
            NCMouseHover                                                    = 0x02A0,
            NCMouseLeave                                                    = 0x02A2,
        }
        /// <summary>
        /// Values arrive in the wParam of a DeviceChange message; removal shows up as QueryRemove,
        /// then RemovePending or QueryRemoveFailed, then RemoveComplete.
        /// </summary>
        public enum DeviceChangeType {
            DevNodesChanged                                                 = 0x0007,           // config changed
            DeviceArrival                                                   = 0x8000,           // system detected a new device        
            DeviceQueryRemove                                               = 0x8001,           // wants to remove, may fail
            DeviceQueryRemoveFailed                                         = 0x8002,           // removal aborted 
            DeviceRemovePending                                             = 0x8003,           // about to remove, still avail.
            DeviceRemoveComplete                                            = 0x8004,           // device is gone      
        }
        /// <summary>
        /// Values arrive in the wParam of a SysCommand message; the system uses the low four bits
        /// internally, so wParam is masked with 0xFFF0 before comparing, e.g. 0xF012 masks to Move.
        /// </summary>
        public enum SystemCommand {
            Size                                                            = 0xF000,           /* 61440 */
            Move                                                            = 0xF010,           /* 61456 */
            Minimize                                                        = 0xF020,           /* 61472 */
            Maximize                                                        = 0xF030,           /* 61488 */
            NextWindow                                                      = 0xF040,           /* 61504 */
            PrevWindow                                                      = 0xF050,           /* 61520 */
            Close                                                           = 0xF060,           /* 61536 */
            VScroll                                                         = 0xF070,           /* 61552 */
            HScroll                                                         = 0xF080,           /* 61568 */
            MouseMenu                                                       = 0xF090,           /* 61584 */
            KeyMenu                                                         = 0xF100,           /* 61696 */
            Arrange                                                         = 0xF110,           /* 61712 */
            Restore                                                         = 0xF120,           /* 61728 */
            TaskList                                                        = 0xF130,           /* 61744 */
            ScreenSave                                                      = 0xF140,           /* 61760 */
            HotKey                                                          = 0xF150,           /* 61776 */
            Default                                                         = 0xF160,           /* 61792 */
            MonitorPower                                                    = 0xF170,           /* 61808 */
            ContextHelp                                                     = 0xF180,           /* 61824 */
            Separator                                                       = 0xF00F,           /* 61455 */
        }
        /// <summary>
        /// Left, LtrReading and RightScrollBar are zero, so HasFlag on them is true for any value;
        /// test their non-zero opposites instead. OverlappedWindow is 0x100|0x200 = 0x300 and
        /// PaletteWindow is 0x100|0x80|0x8 = 0x188.
        /// </summary>
        [Flags]
        public enum ExtendedWindowStyles : uint {
            DialogModalFrame                                                = 0x00000001,
            NoParentNotify                                                  = 0x00000004,
            TopMost                                                         = 0x00000008,
            AcceptFiles                                                     = 0x00000010,
            Transparent                                                     = 0x00000020,
            MdiChild                                                        = 0x00000040,
            ToolWindow                                                      = 0x00000080,
            WindowEdge                                                      = 0x00000100,
            ClientEdge                                                      = 0x00000200,
            ContextHelp                                                     = 0x00000400,
            Right                                                           = 0x00001000,
            Left                                                            = 0x00000000,
            RtlReading                                                      = 0x00002000,
            LtrReading                                                      = 0x00000000,
            LeftScrollBar                                                   = 0x00004000,
            RightScrollBar                                                  = 0x00000000,
            ControlParent                                                   = 0x00010000,
            StaticEdge                                                      = 0x00020000,
            AppWindow                                                       = 0x00040000,
            OverlappedWindow                                                = (WindowEdge | ClientEdge),
            PaletteWindow                                                   = (WindowEdge | ToolWindow | TopMost),
            Layered                                                         = 0x00080000,
            NoInheritLayout                                                 = 0x00100000,
            LayoutRtl                                                       = 0x00400000,
            Composited                                                      = 0x02000000,
            NoActivate                                                      = 0x08000000
        }
        [Flags]
        private enum TrackMouseEventFlags : uint {
            Hover                                                           = 0x00000001,
            Leave                                                           = 0x00000002,
            NonClient                                                       = 0x00000010,
            Query                                                           = 0x40000000,
            Cancel                                                          = 0x80000000,
        }
        /// <summary>
        /// Values returned for an NCHitTest message. Several names share a value (Size and GrowBox
        /// 4, Reduce and MinButton 8, Zoom and MaxButton 9), so ToString may show either name.
        /// SizeFirst and SizeLast bound the eight resize edges, so a value v is a sizing border
        /// when SizeFirst &lt;= v &lt;= SizeLast, e.g. 13 (TopLeft) passes while 2 (Caption) does
        /// not.
        /// </summary>
        public enum HitTestResult {
            Error                                                           = -2,
            Transparent                                                     = -1,

            NoWhere                                                         = 0,
            Client                                                          = 1,
            Caption                                                         = 2,
            SysMenu                                                         = 3,
            GrowBox                                                         = 4,
            Size                                                            = GrowBox,
            Menu                                                            = 5,
            HScroll                                                         = 6,
            VScroll                                                         = 7,
            MinButton                                                       = 8,
            MaxButton                                                       = 9,
            Left                                                            = 10,
            Right                                                           = 11,
            Top                                                             = 12,
            TopLeft                                                         = 13,
            TopRight                                                        = 14,
            Bottom                                                          = 15,
            BottomLeft                                                      = 16,
            BottomRight                                                     = 17,
            Border                                                          = 18,
            Reduce                                                          = MinButton,
            Zoom                                                            = MaxButton,
            SizeFirst                                                       = Left,
            SizeLast                                                        = BottomRight,
            Object                                                          = 19,
            Close                                                           = 20,
            Help                                                            = 21,
        }
        [Flags]
        public enum WindowStyles : uint {
            Overlapped                                                      = 0x00000000,
            Popup                                                           = 0x80000000,
            Child                                                           = 0x40000000,
            Minimize                                                        = 0x20000000,
            Visible                                                         = 0x10000000,
            Disabled                                                        = 0x08000000,
            ClipSiblings                                                    = 0x04000000,
            ClipChildren                                                    = 0x02000000,
            Maximize                                                        = 0x01000000,
            Caption                                                         = 0x00C00000,
            Border                                                          = 0x00800000,
            DlgFrame                                                        = 0x00400000,
            VScroll                                                         = 0x00200000,
            HScroll                                                         = 0x00100000,
            SysMenu                                                         = 0x00080000,
            ThickFrame                                                      = 0x00040000,
            Group                                                           = 0x00020000,
            TabStop                                                         = 0x00010000,
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct TRACKMOUSEEVENT {
            int cbSize;
            TrackMouseEventFlags dwFlags;
            nint hwndTrack;
            uint dwHoverTime;
            public TRACKMOUSEEVENT(nint hwnd, TrackMouseEventFlags flags) {
                this.cbSize=Marshal.SizeOf(typeof(TRACKMOUSEEVENT));
                this.hwndTrack=hwnd;
                this.dwFlags=flags;
                this.dwHoverTime=HOVER_DEFAULT;
            }
        }
        /// <summary>
        /// Asks the system to use its default hover delay instead of a fixed number of
        /// milliseconds.
        /// </summary>
        private const uint HOVER_DEFAULT                                    = 0xFFFFFFFF;
        [Flags]
        public enum AnimateFlags {
            HorizontalPositive                                              = 0x00000001,
            HorizontalNegative                                              = 0x00000002,
            VerticalPositive                                                = 0x00000004,
            VerticalNegative                                                = 0x00000008,
            Center                                                          = 0x00000010,
            Hide                                                            = 0x00010000,
            Activate                                                        = 0x00020000,
            Slide                                                           = 0x00040000,
            Roll                                                            = 0x00000000,
            Blend                                                           = 0x00080000,
        }
        #endregion

        #region import
        [DllImport("user32")] 
        public static extern bool IsZoomed(nint hwnd);

		[DllImport("user32", SetLastError=true)]
		private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT lpEventTrack);

		/// <summary>
		/// Declared returning int: non-zero means the animation ran, which ShowAnimate tests with
		/// != 0.
		/// </summary>
		[DllImport("user32", SetLastError=true)]
		private static extern int AnimateWindow(nint handle, int dwTime, AnimateFlags dwFlags);
		#endregion

		/// <summary>
		/// Stored as given, including zero; the window is neither created nor destroyed here.
		/// </summary>
		private nint hwnd;
		#region properties
		public Win32Window(nint hwnd) {
			this.hwnd=hwnd;
        }

		public nint Handle {
			get {
				return hwnd;
			}
		}
        #endregion

		#region methods
		/// <summary>
		/// Hover and Leave are always requested. Example: fCancel true and fNonClient false give
		/// Hover|Leave|Cancel = 0x80000003, ending those requests for hwnd. A request ends once its
		/// hover or leave message is delivered, so it has to be issued again to keep receiving
		/// them.
		/// </summary>
		public static void TrackMouseEvent(nint hwnd, bool fCancel, bool fNonClient) {
			TrackMouseEventFlags flags=TrackMouseEventFlags.Hover|TrackMouseEventFlags.Leave;
			if(fNonClient) {
				flags|=TrackMouseEventFlags.NonClient;
			}
			if(fCancel) {
				flags|=TrackMouseEventFlags.Cancel;
			}
			TrackMouseEvent(hwnd, flags);
		}
		private static void TrackMouseEvent(nint hwnd, TrackMouseEventFlags flags) {
			TRACKMOUSEEVENT tme=new TRACKMOUSEEVENT(hwnd, flags);
			// A false result throws; the import sets SetLastError, so the parameterless
			// Win32Exception carries the error code.
			if(!TrackMouseEvent(ref tme)) {
				throw new Win32Exception();
			}
		}
		/// <summary>
		/// Only Hide is added to the caller's flags: fShow false with Blend gives 0x00090000.
		/// Reading control.Handle creates the window handle if the control has none yet.
		/// </summary>
		public static void ShowAnimate(Control control, bool fShow, int milliseconds, AnimateFlags flags) {
			if(!fShow) {
				flags|=AnimateFlags.Hide;
			}
			try {
				// Returns only after AnimateWindow reports success; a zero result or any exception
				// falls through to the plain visibility change.
				if(AnimateWindow(control.Handle, milliseconds, flags)!=0) {
					return;
				}
			} catch {
			}
			// Fallback path: the control is shown or hidden at once, without animation.
			control.Visible=fShow;
		}
        #endregion
    }
}
