/*
 * Carries browser and document events to handlers through delegates and event-argument classes.
 * Each class copies the fields it needs out of an MSHTML event object or a DWebBrowserEvents2
 * event from the ActiveX wrapper. Navigation arguments keep the dispatching pDisp and the URL,
 * cancelable ones add a Cancel flag, and HtmlNewWindowEventArgs writes Cancel and the target
 * browser straight into the wrapped event. The remaining types are COM interop declarations for
 * customizing the hosted document's UI, with the flags, host-info struct and result codes they
 * use. Among them is ICustomDoc, through which HtmlDocument.SetUIHandler installs an
 * IDocHostUIHandler.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AxSHDocVw;
using NorneRio;
using mshtml;

namespace Solveto.Html {
    public delegate void HtmlEventHandler(object sender,HtmlEventArgs e);
    
    public delegate void HtmlBeforeNavigateEventHandler(
            object sender, HtmlBeforeNavigateEventArgs e);

    public delegate void HtmlNavigateErrorEventHandler(
            object sender, HtmlNavigateErrorEventArgs e);

    public delegate void HtmlNavigationEventHandler(
            object sender,
            HtmlNavigationEventArgs e);

    public class HtmlEventArgs : EventArgs {
        public string Text;
        public string Url;
        public char KeyChar;
        public IHTMLEventObj IHTMLEventObj;

        public HtmlEventArgs() {
        }

        public HtmlEventArgs(object url) {
            // Convert.ToString turns a null url into an empty string and any other value into its
            // string form.
            Url=Convert.ToString(url);
        }

        public HtmlEventArgs(IHTMLEventObj e) {
            IHTMLEventObj=e;
            // Used by HtmlDocument.DefaultMethod; keyCode is truncated to a char, so 65 gives 'A'.
            KeyChar=(char) e.keyCode;
        }

        public HtmlEventArgs(DWebBrowserEvents2_StatusTextChangeEvent e) {
            Text=e.text;
        }

        public HtmlEventArgs(DWebBrowserEvents2_TitleChangeEvent e) {
            Text=e.text;
        }

        public IHTMLElement srcElement {
            // Reads the IHTMLEventObj field, which only the IHTMLEventObj constructor sets; on
            // arguments built otherwise that field is null and the access throws
            // NullReferenceException.
            get { return(IHTMLEventObj.srcElement); }
        }
    }

    public class HtmlNavigationEventArgs : HtmlEventArgs {
        /// <summary>
        /// The dispatch object of the browser or frame that raised the navigation event.
        /// </summary>
        internal object pDisp;

        public HtmlNavigationEventArgs(
                object pDisp,
                object url)
            : base(url)
        {
            this.pDisp = pDisp;
        }

        public HtmlNavigationEventArgs(DWebBrowserEvents2_DocumentCompleteEvent e)
            :this(e.pDisp, e.uRL)
        {
        }

        public HtmlNavigationEventArgs(DWebBrowserEvents2_NavigateComplete2Event e)
            : this(e.pDisp, e.uRL)
        {
        }
    }

    public class HtmlCancelableEventArgs : HtmlNavigationEventArgs {
        /// <summary>
        /// Starts false; the constructor is protected, so only the before-navigate and
        /// navigate-error arguments create this type.
        /// </summary>
        public bool Cancel=false;
        
        protected HtmlCancelableEventArgs(object pDisp, object url)
            : base(pDisp, url)
        {
        }
    }

    public class HtmlBeforeNavigateEventArgs : HtmlCancelableEventArgs {
        public HtmlControl.NavigateOptions NavigateOptions;
        
        public string TargetFrameName;
        public byte[] PostData;
        public string Headers;

        public HtmlBeforeNavigateEventArgs(DWebBrowserEvents2_BeforeNavigate2Event e)
            : base(e.pDisp, e.uRL) {
            // Convert.ToString turns a null frame name or null headers into empty strings, and
            // flags is cast to HtmlControl.NavigateOptions unchanged.
            TargetFrameName=Convert.ToString(e.targetFrameName);
            // Cast to Byte[]. (Interop does it already!)
            PostData=(byte[]) e.postData;
            Headers=Convert.ToString(e.headers);
            NavigateOptions=(HtmlControl.NavigateOptions) e.flags;
        }
    }

    public class HtmlNavigateErrorEventArgs : HtmlCancelableEventArgs {
        public int StatusCode;
        
        public HtmlNavigateErrorEventArgs(DWebBrowserEvents2_NavigateErrorEvent e)
            : base(e.pDisp, e.uRL) {
            // statusCode arrives as an object and is unboxed to int.
            StatusCode=(int) e.statusCode;
        }
    }

    public class HtmlNewWindowEventArgs : EventArgs {
        DWebBrowserEvents2_NewWindow2Event _event;

        public HtmlNewWindowEventArgs(DWebBrowserEvents2_NewWindow2Event e) {
            // Keeps the event object itself rather than copies of its fields, so the setters below
            // change what that event object carries.
            _event=e;
        }

        public bool Cancel {
            get { return(_event.cancel); }
            set { _event.cancel=value; }
        }

        public HtmlControl TargetHtmlControl {
            // Set-only: sends the new window into the given control by handing the event the
            // object that the control's GetWebBrowserObject returns.
            set { _event.ppDisp=value.GetWebBrowserObject(); }
        }
    }

    /// <summary>
    /// Only "implementation" purpose
    /// </summary>
	internal enum HRESULT : uint
	{
		/// <summary>
		/// Returned as plain values by the PreserveSig methods below: S_OK is success, S_FALSE is
		/// success with a negative answer, and the E_ codes are failures.
		/// </summary>
		S_OK            = 0x00000000,
		S_FALSE         = 0x00000001,
		E_NOTIMPL       = 0x80004001,
		E_FAIL          = 0x80004005
	}
	
    /// <summary>
    /// InterfaceIsIUnknown, so the declared method order is the vtable order; SetUIHandler is the
    /// only method.
    /// </summary>
    [
       ComImport(),
       Guid("3050F3F0-98B5-11CF-BB82-00AA00BDCE0B"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface ICustomDoc {
        void SetUIHandler(IDocHostUIHandler pUIHandler);
    }

    [
       ComImport(),
       Guid("C4D244B0-D43E-11CF-893B-00AA00BDCE1A"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface IDocHostShowUI
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value instead of turning a failure into an
        /// exception; lpResult receives the message-box result the host chose.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] 
        HRESULT ShowMessage
        ([In] IntPtr hwnd, [In, MarshalAs(UnmanagedType.BStr)] string lpstrText, 
        [In, MarshalAs(UnmanagedType.BStr)] string lpstrCaption, [In] uint dwType, 
        [In, MarshalAs(UnmanagedType.BStr)] string lpstrHelpFile,[In] uint dwHelpContext, 
        [Out] out int lpResult);

        [MethodImpl(MethodImplOptions.PreserveSig)] HRESULT ShowHelp(
        [In] IntPtr hwnd, [In, MarshalAs(UnmanagedType.BStr)] string pszHelpFile, 
        [In] uint uCommand, [In] uint dwData, 
        [In] tagPOINT ptMouse, 
        [In, MarshalAs(UnmanagedType.IDispatch)] object pDispatchObjectHit);
    }

    /// <summary>
    /// Values for DOCHOSTUIINFO.dwDoubleClick.
    /// </summary>
    internal enum DOCHOSTUIDBLCLK : int {
        Default=0,
        ShowProperties=1,
        ShowCode=2,
    }

    /// <summary>
    /// Each member is one bit and members combine with |; for example, Dialog | NoScrollBar is 1 +
    /// 8 = 9.
    /// </summary>
    internal enum DOCHOSTUIFLAG : uint {
        Dialog=1,
        DisableHelpMenu=2,
        No3DBorder=4,
        NoScrollBar=8,
        DisableScriptInactive=16,
        OpenNewWindow=32,
        FlatScrollBar=128,
        DivBlockDefault=256,
        ActivateClientHitOnly=512,
        DOCHOSTUIFLAG_OVERRIDEBEHAVIORFACTORY=1024,
        CodePageLinkedFonts=2048,
        DisableUtf8UrlEncoding=4096,
        EnableUtf8UrlEncoding=8192,
        EnableFormsAutoComplete=16384,
        EnableInPlaceNavigation=65536,
        EnableImeReConversion=131072,
        Theme=262144,
        NoTheme=524288,
        NoPics=1048576,
        No3DOuterBorder=2097152
     }

	/// <summary>
	/// A C# struct is laid out sequentially by default, so the field order here is the marshaled
	/// layout passed by reference to GetHostInfo.
	/// </summary>
	internal struct DOCHOSTUIINFO
	{
		public uint cbSize;
		public DOCHOSTUIFLAG dwFlags;
		public DOCHOSTUIDBLCLK dwDoubleClick;
		public string pchHostCss;
		public string pchHostNS;

		public override string ToString() {
			return("Flags=" + dwFlags + ", CSS=" + pchHostCss + ", NS=" + pchHostNS);
		}
	}

    /// <summary>
    /// Method positions are vtable slots for this IUnknown-based interface, so the order must stay
    /// as declared. Most methods use PreserveSig to return an HRESULT, while GetHostInfo and
    /// GetExternal report failure by throwing.
    /// </summary>
    [
       ComImport(),
       Guid("BD3F23C0-D43E-11CF-893B-00AA00BDCE1A"),
       InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
       ComVisible(true)
    ]
    internal interface IDocHostUIHandler {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT ShowContextMenu(uint dwID, IntPtr ppt, IntPtr pcmdtReserved, IntPtr pdispReserved);

        void GetHostInfo(ref DOCHOSTUIINFO pInfo);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT ShowUI(uint dwID, IntPtr pActiveObject, IntPtr pCommandTarget, IntPtr pFrame, IntPtr pDoc);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT HideUI();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT UpdateUI();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT EnableModeless([In] bool fEnable);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT OnDocWindowActivate([In] bool fActivate);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT OnFrameWindowActivate([In] bool fActivate);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT ResizeBorder(IntPtr prcBorder, IntPtr pUIWindow, [In] bool fFrameWindow);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT TranslateAccelerator(ref Message m,
        ref Guid pguidCmdGroup, [In] uint nCmdID);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetOptionKeyPath(out string pchKey, [In] uint dw);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetDropTarget([In, MarshalAs(UnmanagedType.Interface)] IDropTarget pDropTarget, [Out, MarshalAs(UnmanagedType.Interface)] out IDropTarget ppDropTarget);

        void GetExternal([MarshalAs(UnmanagedType.IDispatch)] out object ppDispatch);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT TranslateUrl(uint dwTranslate, [MarshalAs(UnmanagedType.LPWStr)] string pchURLIn, out IntPtr ppchURLOut);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT FilterDataObject(IDataObject pDO, out IntPtr ppDORet);
    };
}
