using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using mshtml;
using SHDocVw;
using AxSHDocVw;

using Solveto.IO;
using System.Diagnostics;
using Solveto.Windows.Forms;

namespace Solveto.Html
{
    /// <summary>
    /// Convenient web browser wrapper.
    /// </summary>
    public class HtmlControl : UserControl, IOleClientSite, IOleDocumentSite, IDocHostUIHandler, IDropTarget, IDocHostShowUI
    {
        #region Initialize

        /// <summary>
        /// Base URL used by LoadHtml(Stream) and the BodyInnerHtml setter; when the browser is not
        /// already showing it, the control navigates here first and applies the content on
        /// DocumentComplete.
        /// </summary>
        public const string BlankUrl = "about:blank";

        /// <summary>
        /// Protected so derived controls can reach the ActiveX wrapper directly; it is created in
        /// InitializeComponent and must exist before CreateSink asks it for its OCX.
        /// </summary>
        protected AxWebBrowser WebBrowser;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Order matters: InitializeComponent creates WebBrowser, CreateSink needs WebBrowser's OCX
        /// to advise the event sink, and CreateCommands builds the Command objects that later
        /// CommandStateChange callbacks update.
        /// </summary>
        public HtmlControl()
        {
            // デザイナ関連の予約メソッド
            InitializeComponent();

            CreateSink();
            CreateCommands();
        }

        #region Dispose / Finalize

        /// <summary>
        /// Only the disposing path releases the components, the document wrapper and the sink; a
        /// finalizer call goes straight to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // The document wrapper and the event sink are released with the control.
                DisposeDocument();
                DetachSink();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Debug

        /// <summary>
        /// Category string passed to Trace.WriteLine by Navigate2, so navigation traces can be
        /// filtered by it.
        /// </summary>
        private string TraceCategory
        {
            get
            {
                return "HtmlControl";
            }
        }

        #endregion

        #region デザイナ関連

        /// <summary>
        /// Designer-generated setup: the ActiveX state comes from the resource named
        /// "WebBrowser.OcxState", and each wrapper event is routed to a private handler in this
        /// class that wraps its arguments and raises the public event.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(HtmlControl));
            this.WebBrowser = new AxSHDocVw.AxWebBrowser();
            ((System.ComponentModel.ISupportInitialize)(this.WebBrowser)).BeginInit();
            this.SuspendLayout();
            // 
            // WebBrowser
            // 
            this.WebBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.WebBrowser.Enabled = true;
            this.WebBrowser.Location = new System.Drawing.Point(0, 0);
            this.WebBrowser.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("WebBrowser.OcxState")));
            this.WebBrowser.Size = new System.Drawing.Size(150, 150);
            this.WebBrowser.TabIndex = 1;
            this.WebBrowser.StatusTextChange += new AxSHDocVw.DWebBrowserEvents2_StatusTextChangeEventHandler(this.OnStatusTextChange);
            this.WebBrowser.NavigateError += new AxSHDocVw.DWebBrowserEvents2_NavigateErrorEventHandler(this.OnNavigateError);
            this.WebBrowser.DownloadBegin += new EventHandler(this.OnDownloadBegin);
            this.WebBrowser.DownloadComplete += new EventHandler(this.OnDownloadComplete);
            this.WebBrowser.TitleChange += new AxSHDocVw.DWebBrowserEvents2_TitleChangeEventHandler(this.OnTitleChange);
            this.WebBrowser.NavigateComplete2 += new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(this.OnNavigateComplete2);
            this.WebBrowser.DocumentComplete += new AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler(this.OnDocumentComplete);
            this.WebBrowser.ProgressChange += new AxSHDocVw.DWebBrowserEvents2_ProgressChangeEventHandler(this.OnProgressChange);
            this.WebBrowser.NewWindow2 += new AxSHDocVw.DWebBrowserEvents2_NewWindow2EventHandler(this.OnNewWindow2);
            this.WebBrowser.BeforeNavigate2 += new AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler(this.OnBeforeNavigate2);
            this.WebBrowser.FileDownload += new AxSHDocVw.DWebBrowserEvents2_FileDownloadEventHandler(this.OnFileDownload);
            // 
            // HtmlControl
            // 
            this.Controls.Add(this.WebBrowser);
            this.Name = "HtmlControl";
            ((System.ComponentModel.ISupportInitialize)(this.WebBrowser)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        #endregion

        #region COM EVENT SINK

        /// <summary>
        /// Connection for the WebBrowserEvent sink made in CreateSink; stays null if no OCX was
        /// available, and is set back to null by DetachSink.
        /// </summary>
        private ConnectionPointCookie _cookie;

        /// <summary>
        /// Receives DWebBrowserEvents2 calls through the connection point; six members
        /// (WindowSetResizable, WindowClosing, OnVisible, WindowSetWidth, WindowSetHeight,
        /// CommandStateChange) forward to protected methods of the owning control, and all others
        /// are empty.
        /// </summary>
        public class WebBrowserEvent : SHDocVw.DWebBrowserEvents2
        {
            #region DISPID

            /// <summary>
            /// Dispatch identifiers for the event methods; WINDOWCLOSING, WINDOWSETWIDTH and
            /// WINDOWSETHEIGHT are applied through [DispId] so those calls bind to the right
            /// methods.
            /// </summary>
            const int DISPID_WINDOWCLOSING = 263;
            const int DISPID_WINDOWSETLEFT = 264;
            const int DISPID_WINDOWSETTOP = 265;
            const int DISPID_WINDOWSETWIDTH = 266;
            const int DISPID_WINDOWSETHEIGHT = 267;
            const int DISPID_CLIENTTOHOSTWINDOW = 268;
            const int DISPID_SETSECURELOCKICON = 269;
            const int DISPID_FILEDOWNLOAD = 270;
            const int DISPID_NAVIGATEERROR = 271;
            const int DISPID_PRIVACYIMPACTEDSTATECHANGE = 272;

            #endregion

            /// <summary>
            /// Owning control that receives the forwarded callbacks; set once in the constructor.
            /// </summary>
            private HtmlControl HtmlControl;
            public WebBrowserEvent(HtmlControl browser)
            {
                HtmlControl = browser;
            }
            public void PropertyChange(string szProperty)
            {
            }
            public void UpdatePageStatus(object pDisp, ref object nPage, ref object fDone)
            {
            }
            public void OnFullScreen(bool FullScreen)
            {
            }
            public void OnStatusBar(bool StatusBar)
            {
            }
            public void NewWindow2(ref object ppDisp, ref bool Cancel)
            {
            }
            public void WindowSetResizable(bool Resizable)
            {
                HtmlControl.OnWindowSetResizable(Resizable);
            }
            public void PrivacyImpactedStateChange(bool bImpacted)
            {
            }
            [DispId(DISPID_WINDOWCLOSING)]
            public void WindowClosing(bool IsChildWindow, ref bool Cancel)
            {
                // The value returned by OnWindowClosing becomes Cancel, so the base
                // implementation, which returns false, lets the window close.
                Cancel = HtmlControl.OnWindowClosing(IsChildWindow);
            }
            public void WindowSetLeft(int Left)
            {
            }
            public void OnQuit()
            {
            }
            public void FileDownload(ref bool Cancel)
            {
            }
            public void OnTheaterMode(bool TheaterMode)
            {
            }
            public void BeforeNavigate2(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel)
            {
            }
            public void TitleChange(string Text)
            {
            }
            public void WindowSetTop(int Top)
            {
            }
            void DWebBrowserEvents2.OnVisible(bool Visible)
            {
                HtmlControl.OnWindowVisible(Visible);
            }
            public void DownloadBegin()
            {
            }
            public void DownloadComplete()
            {
            }
            public void NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel)
            {
            }
            public void OnMenuBar(bool MenuBar)
            {
            }
            public void NavigateComplete2(object pDisp, ref object URL)
            {
            }
            public void OnToolBar(bool ToolBar)
            {
            }
            public void DocumentComplete(object pDisp, ref object URL)
            {
            }
            public void PrintTemplateInstantiation(object pDisp)
            {
            }
            public void SetSecureLockIcon(int SecureLockIcon)
            {
            }
            public void ClientToHostWindow(ref int CX, ref int CY)
            {
            }
            public void ProgressChange(int Progress, int ProgressMax)
            {
            }
            [DispId(DISPID_WINDOWSETWIDTH)]
            public void WindowSetWidth(int Width)
            {
                HtmlControl.OnWindowSetWidth(Width);
            }
            public void StatusTextChange(string Text)
            {
            }
            [DispId(DISPID_WINDOWSETHEIGHT)]
            public void WindowSetHeight(int Height)
            {
                HtmlControl.OnWindowSetHeight(Height);
            }
            public void PrintTemplateTeardown(object pDisp)
            {
            }
            public void CommandStateChange(int Command, bool Enable)
            {
                // The raw command number is cast to CommandStateChangeConstants; values other than
                // back and forward still reach OnCommandStateChanged and only raise
                // CommandStateChanged.
                HtmlControl.OnCommandStateChanged((CommandStateChangeConstants)Command, Enable);
            }
        }

        /// <summary>
        /// Advises a new WebBrowserEvent on the OCX's DWebBrowserEvents2 connection point; if the
        /// OCX is not available yet, no sink is made and the window and command-state callbacks
        /// never arrive.
        /// </summary>
        private void CreateSink()
        {
            object ocx = WebBrowser.GetOcx();
            if (ocx == null)
            {
                return;
            }
            // _cookie is Disposable.
            _cookie = new ConnectionPointCookie(ocx, new WebBrowserEvent(this), typeof(DWebBrowserEvents2));
        }

        /// <summary>
        /// Disconnects the sink and clears the cookie, so a second call returns early.
        /// </summary>
        private void DetachSink()
        {
            if (_cookie == null)
            {
                return;
            }
            _cookie.Disconnect();
            _cookie = null;
        }

        #endregion

        #region Document Accessing

        /// <summary>
        /// True only when the browser's document is an IHTMLDocument2, so a loaded non-HTML
        /// document counts as no document.
        /// </summary>
        [Browsable(false)]
        public bool HasDocument
        {
            get
            {
                return Document != null;
            }
        }

        /// <summary>
        /// The raw document from the browser, which may be null or a document that is not HTML.
        /// </summary>
        [Browsable(false)]
        private object DocumentObject
        {
            get
            {
                return WebBrowser.Document;
            }
        }

        [Browsable(false)]
        public IHTMLDocument2 Document
        {
            get
            {
                // Any exception while reading or casting the document is turned into null, so
                // callers only have to test for null.
                try
                {
                    return DocumentObject as IHTMLDocument2;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Each read runs EnsureHtmlDocumentIsUpToDate, so the result can be null, and a read right
        /// after a navigation may create a new wrapper and run OnHtmlDocumentChanged as a side
        /// effect.
        /// </summary>
        [Browsable(false)]
        public HtmlDocument HtmlDocument
        {
            get
            {
                EnsureHtmlDocumentIsUpToDate();
                return _HtmlDocument;
            }
        }

        /// <summary>
        /// Keeps _HtmlDocument in step with the browser: with no document the wrapper is disposed;
        /// with the same document it is kept; otherwise the old one is disposed and a new one is
        /// built for the new document.
        /// </summary>
        private void EnsureHtmlDocumentIsUpToDate()
        {
            object doc = DocumentObject;

            if (doc == null)
            {
                DisposeDocument();
                return;
            }

            if (_HtmlDocument != null)
            {
                // Reference comparison against the browser's current document object decides
                // whether the wrapper still belongs to the page being shown.
                if (_HtmlDocument.DocumentObject == doc)
                {
                    return;
                }
                else
                {
                    // Renew HtmlDocument object.
                    DisposeDocument();
                }
            }

            // The field is set before OnHtmlDocumentChanged runs because that method reads the
            // HtmlDocument property, which comes back through this check.
            _HtmlDocument = new HtmlDocument(this, doc);
            OnHtmlDocumentChanged();
        }

        private HtmlDocument _HtmlDocument = null;

        /// <summary>
        /// Runs once per new wrapper; a derived class that overrides it without calling the base
        /// loses the UI handler, the mouse and key event wiring, and any delayed panel style.
        /// </summary>
        protected virtual void OnHtmlDocumentChanged()
        {
            HtmlDocument document = this.HtmlDocument;

            // When the control is not registered as the OLE client site, it installs itself as UI
            // handler through the document instead, so the IDocHostUIHandler members below still
            // take effect.
            if (!IsIOleClientSite)
            {
                document.SetUIHandler(this);
            }

            // Mount event handlers.
            document.Click += new HtmlEventHandler(OnClickHtml);
            document.MouseDown += new HtmlEventHandler(OnMouseDownHtml);
            document.MouseOver += new HtmlEventHandler(OnMouseOverHtml);
            document.MouseOut += new HtmlEventHandler(OnMouseOutHtml);
            document.KeyPress += new HtmlEventHandler(OnKeyPressHtml);

            // Parameter initialization to the newly created document.
            if (_isPanelStyleDelayed)
            {
                // Self-assignment reruns the setter so a value stored before the body existed is
                // applied now; the setter then clears the delayed flag.
                IsPanelStyle = IsPanelStyle;
            }
        }

        /// <summary>
        /// Disposes and clears the wrapper; calling it again, or with no wrapper, does nothing.
        /// </summary>
        private void DisposeDocument()
        {
            if (_HtmlDocument != null)
            {
                _HtmlDocument.Dispose();
                _HtmlDocument = null;
            }
        }

        #endregion

        #region Document State

        /// <summary>
        /// IsComplete, IsInteractive and IsLoaded each compare the browser's ReadyState with one
        /// state, so at most one of them is true at a time.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return (WebBrowser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE);
            }
        }

        public bool IsInteractive
        {
            get
            {
                return (WebBrowser.ReadyState == tagREADYSTATE.READYSTATE_INTERACTIVE);
            }
        }

        public bool IsLoaded
        {
            get
            {
                return (WebBrowser.ReadyState == tagREADYSTATE.READYSTATE_LOADED);
            }
        }

        // READYSTATE_UNINITIALIZED, READYSTATE_LOADING are omitted.

        public bool IsDocumentReady
        {
            get
            {
                // Both an HTML document and the complete ready state are required; IsLocation, and
                // therefore the immediate paths of SetBodyInnerHtml and LoadHtml, depend on this.
                if (Document == null || !IsComplete)
                {
                    return false;
                }
                return true;
            }
        }

        #endregion

        #region Document Access

        /// <summary>
        /// Returns null when there is no HTML document; the body itself can also be null while a
        /// page is still loading.
        /// </summary>
        public IHTMLElement Body
        {
            get
            {
                IHTMLDocument2 doc = Document;
                if (doc == null)
                {
                    return null;
                }
                return doc.body;
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string BodyInnerHtml
        {
            get
            {
                // Reading the property may create the wrapper; null means the browser currently
                // holds no document.
                HtmlDocument document = this.HtmlDocument;
                if (document == null)
                {
                    return null;
                }
                return document.BodyInnerHtml;
            }
            set
            {
                // The setter always targets BlankUrl: if the browser already shows a ready blank
                // page the HTML is set at once, otherwise the control navigates there and applies
                // it on DocumentComplete.
                SetBodyInnerHtml(BlankUrl, value);
            }
        }

        public void SetBodyInnerHtml(Uri baseUri, string html)
        {
            SetBodyInnerHtml(baseUri.AbsoluteUri, html);
        }

        /// <summary>
        /// Example: with the browser ready at "about:blank" and baseUrl "About:Blank", IsLocation
        /// matches because the comparison ignores case, so the HTML goes in at once; with any other
        /// location the HTML is kept in BodyInnerHtmlForDocumentComplete and Navigate starts, and a
        /// second call before completion replaces the pending HTML.
        /// </summary>
        public void SetBodyInnerHtml(string baseUrl, string html)
        {
            if (IsLocation(baseUrl))
            {
                OnBodyInnerHtmlSet(html);
                return;
            }
            this.BodyInnerHtmlForDocumentComplete = html;
            Navigate(baseUrl);
        }

        /// <summary>
        /// Pending body HTML waiting for DocumentComplete; that handler clears it before applying
        /// it, so it is applied once.
        /// </summary>
        private string BodyInnerHtmlForDocumentComplete = null;

        /// <summary>
        /// Override point for how body HTML is written; both callers reach it only when an HTML
        /// document exists, so HtmlDocument is not null here.
        /// </summary>
        protected virtual void OnBodyInnerHtmlSet(string html)
        {
            this.HtmlDocument.BodyInnerHtml = html;
        }

        /// <summary>
        /// The requested style, kept even when it cannot be applied yet.
        /// </summary>
        private bool _isPanelStyle;
        /// <summary>
        /// True when IsPanelStyle was set before a body existed; OnHtmlDocumentChanged then applies
        /// it again on the next new document.
        /// </summary>
        private bool _isPanelStyleDelayed;

        [DefaultValue(false)]
        public bool IsPanelStyle
        {
            get
            {
                return _isPanelStyle;
            }
            set
            {
                _isPanelStyle = value;

                // With no document or body the value is only remembered and the delayed flag is
                // set.
                if (Document == null || Document.body == null)
                {
                    _isPanelStyleDelayed = true;
                    return;
                }

                IHTMLStyle style = Document.body.style;

                if (value)
                {
                    // Panel look uses the system menu font and the CSS "threedface" system colour;
                    // for example a 9-point menu font gives fontSize "9pt".
                    Font f = SystemInformation.MenuFont;
                    style.fontFamily = f.Name;
                    style.fontSize = string.Format("{0}pt", f.SizeInPoints);
                    style.backgroundColor = "threedface";
                }
                else
                {
                    // Empty strings remove the inline font settings, and the background goes back
                    // to the "window" system colour.
                    style.fontFamily = "";
                    style.fontSize = "";
                    style.backgroundColor = "window";
                }

                _isPanelStyleDelayed = false;
            }
        }

        /// <summary>
        /// Name wanted for the page's window, applied on each DocumentComplete while not null.
        /// </summary>
        private string _windowName;

        [DefaultValue(null)]
        public string WindowName
        {
            get
            {
                return _windowName;
            }
            set
            {
                _windowName = value;
                // Applied right away only when the document is ready; otherwise the
                // DocumentComplete handler applies the stored name.
                if (IsDocumentReady)
                {
                    HtmlDocument.WindowName = value;
                }
            }
        }

        #endregion
        #region Loading HTML

        /// <summary>
        /// Loads into a blank page, navigating to BlankUrl first when the browser is not already
        /// showing it.
        /// </summary>
        public void LoadHtml(Stream stm)
        {
            LoadHtml(BlankUrl, stm);
        }

        /// <summary>
        /// Same pattern as SetBodyInnerHtml: if already at baseUrl and ready, the stream is loaded
        /// now; otherwise it is stored in HtmlStream and loaded on DocumentComplete after the
        /// navigation.
        /// </summary>
        public void LoadHtml(string baseUrl, Stream stm)
        {
            if (IsLocation(baseUrl))
            {
                HtmlDocument.Load(stm, false);
                return;
            }

            HtmlStream = stm;
            Navigate(baseUrl);
        }

        /// <summary>
        /// Pending stream for the next DocumentComplete; cleared before it is loaded.
        /// </summary>
        private Stream HtmlStream = null;

        /// <summary>
        /// Does not navigate: with a document wrapper present the stream loads now, otherwise it
        /// waits for whatever DocumentComplete comes next.
        /// </summary>
        public void LoadHtmlWhenReady(Stream stm)
        {
            if (HtmlDocument != null)
            {
                HtmlDocument.Load(stm, false);
                return;
            }
            HtmlStream = stm;
        }

        /// <summary>
        /// Requires an existing document and throws ArgumentNullException otherwise; it creates a
        /// pipe, queues the handler on the thread pool with the writing end as its state object,
        /// and has the document read the other end through BeginLoad, so the handler produces the
        /// HTML on a worker thread.
        /// </summary>
        public void LoadHtml(WaitCallback handler)
        {
            if (!HasDocument)
            {
                throw new ArgumentNullException("HtmlDocument");
            }

            FileStream reading;
            FileStream writing;
            PipeStream.Create(out reading, out writing);
            ThreadPool.QueueUserWorkItem(handler, writing);
            this.HtmlDocument.BeginLoad(reading);
        }

        /// <summary>
        /// Appends matching links to the caller's list; with no document the list is left
        /// unchanged.
        /// </summary>
        public void GetLinks(ArrayList urls, string rel)
        {
            HtmlDocument document = this.HtmlDocument;
            if (document == null)
            {
                return;
            }
            document.GetLinks(urls, rel);
        }

        #endregion

        #region Location

        public string LocationUrl
        {
            get
            {
                return WebBrowser.LocationURL;
            }
        }

        /// <summary>
        /// Builds a new Uri from LocationUrl on each read, so an empty or relative location throws.
        /// </summary>
        public Uri LocationUri
        {
            get
            {
                return new Uri(LocationUrl);
            }
        }

        public string LocationName
        {
            get
            {
                return WebBrowser.LocationName;
            }
        }

        public bool IsLocation(Uri uri)
        {
            return IsLocation(uri.AbsoluteUri);
        }

        public bool IsLocation(string url)
        {
            return (IsDocumentReady && string.Compare(LocationUrl, url, true) == 0);
        }

        [DefaultValue(false)]
        public bool RegisterAsBrowser
        {
            get
            {
                return WebBrowser.RegisterAsBrowser;
            }
            set
            {
                WebBrowser.RegisterAsBrowser = value;
            }
        }

        #endregion

        #region Navigation

        public void Navigate(Uri uri)
        {
            Navigate(uri.AbsoluteUri);
        }

        public void Navigate(string url)
        {
            Navigate2(url, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
        }

        /// <summary>
        /// Null optional arguments become Missing.Value so the COM call treats them as omitted
        /// instead of receiving null.
        /// </summary>
        public void Navigate(string url, NavigateOptions flags, string targetFrameName, byte[] postData, string headers)
        {
            Navigate2(url, flags, (targetFrameName == null ? Missing.Value : (object)targetFrameName),
                (postData == null ? Missing.Value : (object)postData), (headers == null ? Missing.Value : (object)headers));
        }

        /// <summary>
        /// Bit flags passed as the Flags argument of Navigate2; they may be combined with |.
        /// </summary>
        public enum NavigateOptions
        {
            Default = 0,
            navOpenInNewWindow = 0x1,
            navNoHistory = 0x2,
            navNoReadFromCache = 0x4,
            navNoWriteToCache = 0x8,
            navAllowAutosearch = 0x10,
            navBrowserBar = 0x20,
            navHyperlink = 0x40
        }

        /// <summary>
        /// All arguments are object because the ActiveX Navigate2 takes them by ref.
        /// </summary>
        private void Navigate2(object url, object flags, object targetFrameName, object postData, object headers)
        {
            Trace.WriteLine(string.Format("Navigate({0})", url), TraceCategory);

            if (url == null)
            {
                throw new ArgumentNullException("URL");
            }

            // Reset before navigating so that a later wait on DocumentCompleteEvent waits for this
            // navigation's DocumentComplete rather than an earlier one.
            DocumentCompleteEvent.Reset();

            WebBrowser.Navigate2(ref url, ref flags, ref targetFrameName, ref postData, ref headers);
        }

        public void NavigateToBlank()
        {
            Navigate(BlankUrl);
        }

        public bool NavigateIfNot(Uri uri)
        {
            return NavigateIfNot(uri.AbsoluteUri);
        }

        /// <summary>
        /// Returns false without navigating when the ready browser is already at url, and true
        /// after starting a navigation.
        /// </summary>
        public bool NavigateIfNot(string url)
        {
            if (IsLocation(url))
            {
                return false;
            }
            Navigate(url);
            return true;
        }

        public void GoBack()
        {
            WebBrowser.GoBack();
        }

        public void GoForward()
        {
            WebBrowser.GoForward();
        }

        public void Stop()
        {
            WebBrowser.Stop();
        }

        public void RefreshBrowser()
        {
            // Level 3 asks for a full refresh through Refresh2.
            object level = 3; // REFRESH_COMPLETELY.
            WebBrowser.Refresh2(ref level);
        }

        [Obsolete("This method is risk on Win9x, use in own risk")]
        private void WaitDocumentComplete()
        {
            IHTMLDocument2 doc = Document;
            Application.DoEvents();
            DocumentCompleteEvent.WaitOne();
        }

        /// <summary>
        /// Compares the event's pDisp with the top-level browser object, telling the main window's
        /// events apart from those of frames.
        /// </summary>
        public bool IsWebBrowserObject(HtmlNavigationEventArgs e)
        {
            return e.pDisp == WebBrowser.GetOcx();
        }

        internal object GetWebBrowserObject()
        {
            return WebBrowser.GetOcx();
        }

        #region For determines that DocumentComplete event indicates a navigation completed

        /// <summary>
        /// pDisp of the first NavigateComplete2 in a navigation, which is the top-level one; the
        /// DocumentComplete carrying the same pDisp is taken as the final one and clears this
        /// field.
        /// </summary>
        private object pDispOfFirstNavigateComplete = null;

        public bool IsFinalDocumentComplete(HtmlNavigationEventArgs e)
        {
            return e.pDisp == pDispOfFirstNavigateComplete;
        }
        #endregion

        #region Navigation Events

        public event HtmlBeforeNavigateEventHandler BeforeNavigate;

        /// <summary>
        /// Wraps the event, updates the address bar, records the URL for top-level navigations,
        /// raises BeforeNavigate, then copies the handler's Cancel back so subscribers can stop the
        /// navigation.
        /// </summary>
        private void OnBeforeNavigate2(object sender, DWebBrowserEvents2_BeforeNavigate2Event e)
        {
            HtmlBeforeNavigateEventArgs a = new HtmlBeforeNavigateEventArgs(e);
            UpdateAddressBarTextBox(a);
            if (this.IsWebBrowserObject(a))
            {
                _lastNavigatedUrl = a.Url;
            }
            OnBeforeNavigate2(sender, a);
            e.cancel = a.Cancel;
        }

        /// <summary>
        /// Raised with the sender given by the ActiveX wrapper, not this control.
        /// </summary>
        protected virtual void OnBeforeNavigate2(object sender, HtmlBeforeNavigateEventArgs e)
        {
            if (BeforeNavigate != null)
            {
                BeforeNavigate(sender, e);
            }
        }

        /// <summary>
        /// URL of the last top-level BeforeNavigate2, recorded before handlers run, so it is set
        /// even for a navigation a handler then cancels.
        /// </summary>
        private string _lastNavigatedUrl;

        public string LastNavigatedUrl
        {
            get
            {
                return _lastNavigatedUrl;
            }
        }

        private void OnNewWindow2(object sender, DWebBrowserEvents2_NewWindow2Event e)
        {
            HtmlNewWindowEventArgs a = new HtmlNewWindowEventArgs(e);
            OnNewWindow(a);
        }

        /// <summary>
        /// Override point for new-window requests; the base does nothing with them.
        /// </summary>
        protected virtual void OnNewWindow(HtmlNewWindowEventArgs e)
        {
        }

        private void OnNavigateComplete2(object sender, DWebBrowserEvents2_NavigateComplete2Event e)
        {
            HtmlNavigationEventArgs a = new HtmlNavigationEventArgs(e);
            // Only the first NavigateComplete2 after a completed navigation is remembered; frame
            // completions that follow do not replace it.
            if (pDispOfFirstNavigateComplete == null)
            {
                pDispOfFirstNavigateComplete = e.pDisp;
            }
            UpdateAddressBarTextBox(a);
            OnNavigateComplete2(sender, a);
        }

        protected virtual void OnNavigateComplete2(object sender, HtmlNavigationEventArgs e)
        {
        }

        private void OnDownloadBegin(object sender, EventArgs e)
        {
        }

        private void OnDownloadComplete(object sender, EventArgs e)
        {
        }
        #endregion

        #region DocumentComplete

        public event HtmlNavigationEventHandler DocumentComplete;
        
        /// <summary>
        /// With a document present it attaches the document handlers, signals
        /// DocumentCompleteEvent, and then applies the pending window name, stream and body HTML in
        /// that order; the public event is raised afterwards, for frames as well as the top level.
        /// </summary>
        private void OnDocumentComplete(object sender, DWebBrowserEvents2_DocumentCompleteEvent e)
        {
            HtmlDocument document = this.HtmlDocument;
            if (document != null)
            {
                document.AttachHandlers();

                DocumentCompleteEvent.Set();

                if (_windowName != null)
                {
                    HtmlDocument.WindowName = _windowName;
                    // RegisterAsBrowser is turned on along with the window name so the browser can
                    // be found as a navigation target by that name.
                    RegisterAsBrowser = true;
                }

                if (HtmlStream != null)
                {
                    // The pending stream is taken and the field cleared before loading, so a later
                    // DocumentComplete does not load it again.
                    Stream stm = HtmlStream;
                    HtmlStream = null;
                    HtmlDocument.Load(stm, false);
                }

                // Applied after any stream load, so pending body HTML replaces the body of a
                // loaded stream when both are set.
                if (BodyInnerHtmlForDocumentComplete != null)
                {
                    string html = BodyInnerHtmlForDocumentComplete;
                    BodyInnerHtmlForDocumentComplete = null;
                    OnBodyInnerHtmlSet(html);
                }
            }

            HtmlNavigationEventArgs a = new HtmlNavigationEventArgs(e);
            UpdateAddressBarTextBox(a);

            // The finally block updates the completion flags even if a DocumentComplete subscriber
            // throws.
            try
            {
                OnDocumentComplete(this, a);
            }
            finally
            {
                IsFirstDocumentCompleteDone = true;
                if (IsFinalDocumentComplete(a))
                {
                    // Clearing here lets the next NavigateComplete2 record the top-level object of
                    // a new navigation.
                    pDispOfFirstNavigateComplete = null;
                }
            }
        }

        /// <summary>
        /// Becomes true after the first DocumentComplete and is never reset by this class.
        /// </summary>
        protected bool IsFirstDocumentCompleteDone = false;

        protected virtual void OnDocumentComplete(object sender, HtmlNavigationEventArgs e)
        {
            if (DocumentComplete != null)
            {
                DocumentComplete(sender, e);
            }
        }
        
        /// <summary>
        /// Set by each DocumentComplete with a document, reset by Navigate2 and waited on by
        /// WaitDocumentComplete; being auto-reset, one wait consumes one signal.
        /// </summary>
        private AutoResetEvent DocumentCompleteEvent
            = new AutoResetEvent(false);
        #endregion

        #region Navigation Error

        public event HtmlNavigateErrorEventHandler NavigateError;

        /// <summary>
        /// Wraps the error, raises NavigateError with this control as sender, and copies Cancel
        /// back to the browser.
        /// </summary>
        private void OnNavigateError(object sender, DWebBrowserEvents2_NavigateErrorEvent e)
        {
            HtmlNavigateErrorEventArgs a = new HtmlNavigateErrorEventArgs(e);
            OnNavigateError(this, a);
            e.cancel = a.Cancel;
        }

        protected virtual void OnNavigateError(object sender, HtmlNavigateErrorEventArgs e)
        {
            if (NavigateError != null)
            {
                NavigateError(sender, e);
            }
        }
        #endregion

        private void OnFileDownload(object sender, DWebBrowserEvents2_FileDownloadEvent e)
        {
        }

        #endregion

        #region Status/Progress Events

        public event HtmlEventHandler StatusTextChanged;

        public event HtmlEventHandler TitleChanged;

        /// <summary>
        /// Status and title events are raised with this control as sender and only when there are
        /// subscribers.
        /// </summary>
        private void OnStatusTextChange(object sender, DWebBrowserEvents2_StatusTextChangeEvent e)
        {
            if (StatusTextChanged != null)
            {
                StatusTextChanged(this, new HtmlEventArgs(e));
            }
        }

        private void OnTitleChange(object sender, DWebBrowserEvents2_TitleChangeEvent e)
        {
            if (TitleChanged != null)
            {
                TitleChanged(this, new HtmlEventArgs(e));
            }
        }

        private void OnProgressChange(object sender, DWebBrowserEvents2_ProgressChangeEvent e)
        {
        }

        #endregion

        #region Window Events

        /// <summary>
        /// The window methods below are called from the connection-point sink; derived controls
        /// override them to react to script requests on the window.
        /// </summary>
        protected virtual void OnWindowSetWidth(int width)
        {
        }

        protected virtual void OnWindowSetHeight(int height)
        {
        }

        /// <summary>
        /// Returning true cancels the close; the base always allows it.
        /// </summary>
        protected virtual bool OnWindowClosing(bool IsChildWindow)
        {
            return false;
        }

        protected virtual void OnWindowVisible(bool visible)
        {
        }

        protected virtual void OnWindowSetResizable(bool resizable)
        {
        }

        #endregion

        #region Document Event

        // Start by "Html" reason is because Default Event ( double click ) cannot dispatch to ordinary events.
        #region "Click" default event handler

        [DispId(0)]
        private void DefaultMethod()
        {
           // This is dummy for attribute.
           IHTMLEventObj e = HtmlDocument.EventObj;
        }
        #endregion

        #region ClickHtml
        /// <summary>
        /// The Html-suffixed events are raised from document events wired in OnHtmlDocumentChanged,
        /// not from the control's own Windows Forms events.
        /// </summary>
        public event HtmlEventHandler ClickHtml;
        #endregion

        #region MouseDownHtml
        public event HtmlEventHandler MouseDownHtml;
        #endregion

        #region MouseOverHtml
        public event HtmlEventHandler MouseOverHtml;
        #endregion

        #region MouseOutHtml
        public event HtmlEventHandler MouseOutHtml;
        #endregion

        #region KeyPressHtml
        public event HtmlEventHandler KeyPressHtml;
        #endregion

        #region OnClickHtml
        /// <summary>
        /// Passes on the sender given by the document wrapper, so subscribers see the wrapper's
        /// sender, not this control.
        /// </summary>
        protected virtual void OnClickHtml(object sender, HtmlEventArgs e)
        {
            if (ClickHtml != null)
            {
                ClickHtml(sender, e);
            }
        }
        #endregion

        #region OnMouseDownHtml
        protected virtual void OnMouseDownHtml(object sender, HtmlEventArgs e)
        {
            if (MouseDownHtml != null)
            {
                MouseDownHtml(sender, e);
            }
        }
        #endregion

        #region OnMouseOverHtml
        protected virtual void OnMouseOverHtml(object sender, HtmlEventArgs e)
        {
            if (MouseOverHtml != null)
            {
                MouseOverHtml(sender, e);
            }
        }
        #endregion

        #region OnMouseOutHtml
        protected virtual void OnMouseOutHtml(object sender, HtmlEventArgs e)
        {
            if (MouseOutHtml != null)
            {
                MouseOutHtml(sender, e);
            }
        }
        #endregion

        #region OnKeyPressHtml

        protected virtual void OnKeyPressHtml(object sender, HtmlEventArgs e)
        {
            if (KeyPressHtml != null)
            {
                KeyPressHtml(sender, e);
            }
        }
        #endregion


        #endregion

        #region OleClientSite for ActiveXHost
        /// <summary>
        /// One-way switch: turning it on sets this control as the OLE client site and notifies the
        /// download-control ambient property; setting the same value does nothing, and turning it
        /// off afterwards throws.
        /// </summary>
        [DefaultValue(false)]
        public bool IsIOleClientSite
        {
            get
            {
                return _isIOleClientSite;
            }
            set
            {
                if (_isIOleClientSite == value)
                {
                    return;
                }
                if (!value)
                {
                    throw new InvalidOperationException("Cannot turn off HtmlControl.IsIOleClientSite once it's set to true.");
                }
                object ocx = WebBrowser.GetOcx();
                IOleObject oleObject = (IOleObject)ocx;
                oleObject.SetClientSite(this);
                // The ambient-change notice makes the browser read GetDownloadControl again now
                // that this control is its site.
                FireOnAmbientPropertyChange(DISPID_AMBIENT_DLCONTROL);
                _isIOleClientSite = value;
            }
        }

        private bool _isIOleClientSite;

        /// <summary>
        /// Client-site members other than GetContainer return E_NOTIMPL, and only the site identity
        /// itself is used.
        /// </summary>
        HRESULT IOleClientSite.SaveObject()
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IOleClientSite.GetMoniker(uint dwAssign, uint dwWhichMoniker, ref object ppmk)
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IOleClientSite.GetContainer(ref object ppContainer)
        {
            ppContainer = this;
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IOleClientSite.ShowObject()
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IOleClientSite.OnShowWindow(bool fShow)
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IOleClientSite.RequestNewObjectLayout()
        {
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Reports success without activating any view.
        /// </summary>
        HRESULT IOleDocumentSite.ActivateMe(ref object pViewToActivate)
        {
            return HRESULT.S_OK;
        }

        /// <summary>
        /// The drop-target members set the effect to zero, refusing every drop; they are used only
        /// when GetDropTarget hands this control out because OverrideDropTarget is true.
        /// </summary>
        void IDropTarget.DragEnter(IDataObject pDataObj, uint grfKeyState, ulong pt, out uint pdwEffect)
        {
            pdwEffect = 0;
        }
        void IDropTarget.DragOver(uint grfKeyState, ulong pt, out uint pdwEffect)
        {
            pdwEffect = 0;
        }
        void IDropTarget.DragLeave()
        {
        }
        void IDropTarget.Drop(IDataObject pDataObj, uint grfKeyState, ulong pt, out uint pdwEffect)
        {
            pdwEffect = 0;
        }

        #region IDocHostUIHandler Members

        /// <summary>
        /// S_FALSE lets MSHTML show its own context menu; S_OK tells it the host handled the
        /// request, so no menu appears.
        /// </summary>
        HRESULT IDocHostUIHandler.ShowContextMenu(uint dwID, IntPtr ppt, IntPtr pcmdtReserved, IntPtr pdispReserved)
        {
            if (IsWebBrowserContextMenuEnabled)
            {
                return HRESULT.S_FALSE;
            }
            else
            {
                return HRESULT.S_OK;
            }
        }

        /// <summary>
        /// Leaves the host info unchanged, so the browser keeps its defaults.
        /// </summary>
        void IDocHostUIHandler.GetHostInfo(ref DOCHOSTUIINFO info)
        {
        }

        HRESULT IDocHostUIHandler.ShowUI(uint dwID, IntPtr pActiveObject, IntPtr pCommandTarget, IntPtr pFrame, IntPtr pDoc)
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IDocHostUIHandler.HideUI()
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IDocHostUIHandler.UpdateUI()
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IDocHostUIHandler.EnableModeless(bool fEnable)
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IDocHostUIHandler.OnDocWindowActivate(bool fActivate)
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IDocHostUIHandler.OnFrameWindowActivate(bool fActivate)
        {
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IDocHostUIHandler.ResizeBorder(IntPtr prcBorder, IntPtr pUIWindow, bool fFrameWindow)
        {
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Keys go through the form's key preview first; S_OK marks the key as consumed, S_FALSE
        /// lets the browser process it.
        /// </summary>
        HRESULT IDocHostUIHandler.TranslateAccelerator(ref Message m, ref Guid pguidCmdGroup, uint nCmdID)
        {
            if (ProcessKeyPreview(ref m))
            {
                return HRESULT.S_OK;
            }
            return HRESULT.S_FALSE;
        }

        HRESULT IDocHostUIHandler.GetOptionKeyPath(out string pchKey, uint dw)
        {
            pchKey = null;
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// With OverrideDropTarget off the browser keeps its own drop target; with it on, this
        /// control replaces it.
        /// </summary>
        HRESULT IDocHostUIHandler.GetDropTarget(IDropTarget pDropTarget, out IDropTarget ppDropTarget)
        {
            if (!OverrideDropTarget)
            {
                ppDropTarget = null;
                return HRESULT.E_NOTIMPL;
            }
            ppDropTarget = this;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// The object returned here is what page script sees as window.external; null when
        /// ExternalObject is not set.
        /// </summary>
        void IDocHostUIHandler.GetExternal(out object ppDispatch)
        {
            ppDispatch = ExternalObject;
        }

        HRESULT IDocHostUIHandler.TranslateUrl(uint dwTranslate, string pchURLIn, out IntPtr ppchURLOut)
        {
            // This is call when Document is to be attached.

            string url = pchURLIn;
            // A derived class may rewrite the URL; a changed value is returned in task-allocated
            // memory with S_OK, and an unchanged one returns S_FALSE with a zero pointer; for
            // example, rewriting "a.htm" to "b.htm" returns a pointer to "b.htm".
            OnTranslateUrl(ref url);
            if (url != pchURLIn)
            {
                ppchURLOut = Marshal.StringToCoTaskMemUni(url);
                return HRESULT.S_OK;
            }
            ppchURLOut = IntPtr.Zero;
            return HRESULT.S_FALSE;
        }

        HRESULT IDocHostUIHandler.FilterDataObject(IDataObject pDO, out IntPtr ppDORet)
        {
            // S_FALSE with no replacement object leaves clipboard and drag data unchanged.
            ppDORet = IntPtr.Zero;
            return HRESULT.S_FALSE;
        }
        #endregion

        #region IDocHostShowUI Members

        HRESULT IDocHostShowUI.ShowMessage(IntPtr hwnd, string msgText, string msgCaption, uint dwType, string lpstrHelpFile, uint dwHelpContext, out int lpResult)
        {
            // S_FALSE lets MSHTML show its own message box.
            lpResult = 0;
            return HRESULT.S_FALSE;
        }

        /// <summary>
        /// Raises the control's HelpRequested handling at the mouse point; S_OK only when a handler
        /// marked the request handled, otherwise the browser shows its own help.
        /// </summary>
        HRESULT IDocHostShowUI.ShowHelp(IntPtr hwnd, string pszHelpFile, uint uCommand, uint dwData, tagPOINT ptMouse, object pDispatchObjectHit)
        {
            HelpEventArgs args = new HelpEventArgs(new Point(ptMouse.x, ptMouse.y));
            OnHelpRequested(args);
            if (!args.Handled)
            {
                return HRESULT.S_FALSE;
            }
            return HRESULT.S_OK;
        }
        #endregion

        /// <summary>
        /// Cached IOleControl of the OCX, fetched on first use by FireOnAmbientPropertyChange.
        /// </summary>
        private IOleControl _iOleControl;

        private void FireOnAmbientPropertyChange(int dispid)
        {
            if (_iOleControl == null)
            {
                _iOleControl = (IOleControl)WebBrowser.GetOcx();
            }
            _iOleControl.OnAmbientPropertyChange(dispid);
        }

        #endregion

        #region Download Control

        /// <summary>
        /// Negative ambient dispatch identifiers; DISPID_AMBIENT_DLCONTROL is both the DispId of
        /// GetDownloadControl and the value passed to OnAmbientPropertyChange.
        /// </summary>
        private const int DISPID_AMBIENT_DLCONTROL = -5512;
        private const int DISPID_AMBIENT_USERAGENT = -5513;

        /// <summary>
        /// Download control flags.
        /// </summary>
        [Flags()]
        private enum DLCTL : uint
        {
            DLCTL_DLIMAGES = 0x00000010,
            DLCTL_VIDEOS = 0x00000020,
            DLCTL_BGSOUNDS = 0x00000040,
            DLCTL_NO_SCRIPTS = 0x00000080,
            DLCTL_NO_JAVA = 0x00000100,
            DLCTL_NO_RUNACTIVEXCTLS = 0x00000200,
            DLCTL_NO_DLACTIVEXCTLS = 0x00000400,
            DLCTL_DOWNLOADONLY = 0x00000800,
            DLCTL_NO_FRAMEDOWNLOAD = 0x00001000,
            DLCTL_RESYNCHRONIZE = 0x00002000,
            DLCTL_PRAGMA_NO_CACHE = 0x00004000,
            DLCTL_NO_BEHAVIORS = 0x00008000,
            DLCTL_NO_METACHARSET = 0x00010000,
            DLCTL_URL_ENCODING_DISABLE_UTF8 = 0x00020000,
            DLCTL_URL_ENCODING_ENABLE_UTF8 = 0x00040000,
            DLCTL_NOFRAMES = 0x00080000,
            DLCTL_FORCEOFFLINE = 0x10000000,
            DLCTL_NO_CLIENTPULL = 0x20000000,
            DLCTL_SILENT = 0x40000000,
            DLCTL_OFFLINEIFNOTCONNECTED = 0x80000000,
            DLCTL_OFFLINE = 0x80000000,
        }

        /// <summary>
        /// ActiveX displays images and plays sounds and animations.
        /// </summary>
        [DefaultValue(true)]
        public bool DownloadImages
        {
            get
            {
                return IsDownloadControl(DLCTL.DLCTL_DLIMAGES);
            }
            set
            {
                SetDownloadControl(DLCTL.DLCTL_DLIMAGES, value);
            }
        }

        /// <summary>
        /// True when any of the given bits is set.
        /// </summary>
        private bool IsDownloadControl(DLCTL flags)
        {
            return ((DownloadControl & flags) != 0);
        }

        /// <summary>
        /// Example: the default 0x70 (images, videos, background sounds) with images cleared
        /// becomes 0x60; every change, even one that leaves the bits unchanged, sends an
        /// ambient-property notice.
        /// </summary>
        private void SetDownloadControl(DLCTL flags, bool value)
        {
            if (value)
            {
                DownloadControl |= flags;
            }
            else
            {
                DownloadControl &= ~flags;
            }
            FireOnAmbientPropertyChange(DISPID_AMBIENT_DLCONTROL);
        }

        /// <summary>
        /// Called by the control to load ambient property values from its container.
        /// </summary>
        /// <returns>
        /// Returns information about download capabilities.
        /// </returns>
        [DispId(DISPID_AMBIENT_DLCONTROL)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public int GetDownloadControl()
        {
            return (int)DownloadControl;
        }

        /// <summary>
        /// Ambient property for download control flags.
        /// </summary>
        private DLCTL DownloadControl = DLCTL.DLCTL_DLIMAGES | DLCTL.DLCTL_VIDEOS | DLCTL.DLCTL_BGSOUNDS;

        #endregion

        #region Client Site user data

        /// <summary>
        /// Stored inverted: IsWebBrowserContextMenuEnabled and the obsolete OverrideContextMenu
        /// both read and write this one field.
        /// </summary>
        private bool _overrideContextMenu = false;

        [DefaultValue(true)]
        public bool IsWebBrowserContextMenuEnabled
        {
            get
            {
                return !_overrideContextMenu;
            }
            set
            {
                _overrideContextMenu = !value;
            }
        }

        [DefaultValue(false), Obsolete("Use IsWebBrowserContextMenuEnabled instead")]
        public bool OverrideContextMenu
        {
            get
            {
                return _overrideContextMenu;
            }
            set
            {
                _overrideContextMenu = value;
            }
        }

        private bool _overrideDropTarget = false;

        [DefaultValue(false)]
        public bool OverrideDropTarget
        {
            get
            {
                return _overrideDropTarget;
            }
            set
            {
                _overrideDropTarget = value;
            }
        }

        /// <summary>
        /// Backing field for ExternalObject, handed to page script by GetExternal.
        /// </summary>
        private object _external = null;

        [DefaultValue(null)]
        public virtual object ExternalObject
        {
            get
            {
                return _external;
            }
            set
            {
                _external = value;
            }
        }

        /// <summary>
        /// Override point called from TranslateUrl; leaving url unchanged keeps the browser's own
        /// URL.
        /// </summary>
        protected virtual void OnTranslateUrl(ref string url)
        {
        }

        #endregion

        #region AddressBar

        private TextBox _addressBar;

        [DefaultValue(null)]
        public TextBox AddressBarTextBox
        {
            get
            {
                return _addressBar;
            }
            // Handlers are removed from the previous text box before the new one is stored and
            // hooked, so switching boxes never leaves two sets of handlers; null detaches the
            // address bar.
            set
            {
                if (AddressBarTextBox != null)
                {
                    AddressBarTextBox.KeyPress -= new KeyPressEventHandler(this.OnAddressBarKeyPress);
                    AddressBarTextBox.Enter -= new EventHandler(this.OnAddressBarEnter);
                    AddressBarTextBox.GotFocus -= new EventHandler(OnAddressBarGotFocus);
                    AddressBarTextBox.Click -= new EventHandler(OnAddressBarClick);
                }
                _addressBar = value;
                if (AddressBarTextBox != null)
                {
                    AddressBarTextBox.KeyPress += new KeyPressEventHandler(this.OnAddressBarKeyPress);
                    AddressBarTextBox.Enter += new EventHandler(this.OnAddressBarEnter);
                    AddressBarTextBox.GotFocus += new EventHandler(OnAddressBarGotFocus);
                    AddressBarTextBox.Click += new EventHandler(OnAddressBarClick);
                }
            }
        }

        /// <summary>
        /// Only top-level events change the address bar, so frame navigations do not overwrite it.
        /// </summary>
        private void UpdateAddressBarTextBox(HtmlNavigationEventArgs e)
        {
            if (AddressBarTextBox != null && IsWebBrowserObject(e))
            {
                AddressBarTextBox.Text = e.Url;
            }
        }

        private void OnAddressBarKeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter navigates to the typed text, and Handled stops the key from going on to the
            // text box.
            const char enter = '\x0d';
            switch (e.KeyChar)
            {
            case enter:
                {
                    string url = AddressBarTextBox.Text;
                    Navigate(url);
                    e.Handled = true;
                }
                break;
            }
        }

        private void OnAddressBarEnter(object sender, EventArgs e)
        {
        }

        private void OnAddressBarGotFocus(object sender, EventArgs e)
        {
            AddressBarTextBox.SelectAll();
        }

        /// <summary>
        /// A click that arrives while the box is not focused selects all of it; later clicks place
        /// the caret normally.
        /// </summary>
        private void OnAddressBarClick(object sender, EventArgs e)
        {
            if (!AddressBarTextBox.Focused)
            {
                AddressBarTextBox.SelectAll();
            }
        }

        #endregion

        #region ExecWB

        /// <summary>
        /// Runs a browser command with the default execution option and no output argument.
        /// </summary>
        private void ExecWB(OLECMDID cmdID, object value)
        {
            object defaultValue = Missing.Value;
            WebBrowser.ExecWB(cmdID, OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT, ref value, ref defaultValue);
        }

        /// <summary>
        /// Sets the zoom level.
        /// </summary>
        public int Zoom
        {
            // Write-only; the value goes to the zoom command as its input.
            set
            {
                ExecWB(OLECMDID.OLECMDID_ZOOM, value);
            }
        }

        #endregion

        #region OLECMDF

        private bool GetSupported(OLECMDID cmdId)
        {
            return QueryStatusWB(cmdId, OLECMDF.OLECMDF_SUPPORTED);
        }

        private bool GetEnabled(OLECMDID cmdId)
        {
            return QueryStatusWB(cmdId, OLECMDF.OLECMDF_ENABLED);
        }

        private bool GetChecked(OLECMDID cmdId)
        {
            return QueryStatusWB(cmdId, OLECMDF.OLECMDF_LATCHED);
        }

        /// <summary>
        /// True when any of the requested status bits is set for the command.
        /// </summary>
        private bool QueryStatusWB(OLECMDID cmdId, OLECMDF flags)
        {
            OLECMDF status = WebBrowser.QueryStatusWB(cmdId);
            return ((status & flags) != 0);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Command objects built by CreateCommands; back and forward follow CommandStateChange,
        /// offline follows the browser's Offline property.
        /// </summary>
        private Command _backCommand;
        private Command _fwdCommand;
        private Command _offlineCommand;

        public const string GoBackCommandName = "BrowserGoBack";
        public const string GoForwardCommandName = "BrowserGoForward";
        public const string OfflineCommandName = "BrowserOffline";

        /// <summary>
        /// Returns the back command of the browser.
        /// </summary>
        public Solveto.Windows.Forms.Command GoBackCommand
        {
            get
            {
                return _backCommand;
            }
        }

        /// <summary>
        /// Returns the forward command of the browser.
        /// </summary>
        public Solveto.Windows.Forms.Command GoForwardCommand
        {
            get
            {
                return _fwdCommand;
            }
        }

        /// <summary>
        /// Returns the offline command of the browser.
        /// </summary>
        public Solveto.Windows.Forms.Command OfflineCommand
        {
            get
            {
                return _offlineCommand;
            }
        }

        /// <summary>
        /// Reflects the last CommandStateChange for back, not a live query of the browser's
        /// history.
        /// </summary>
        public bool CanGoBack
        {
            get
            {
                return GoBackCommand.Enabled;
            }
        }

        public bool CanGoForward
        {
            get
            {
                return GoForwardCommand.Enabled;
            }
        }

        /// <summary>
        /// Back and forward start disabled until the browser reports otherwise; only the offline
        /// command gets an update handler, which copies the browser's Offline state into Checked.
        /// </summary>
        private void CreateCommands()
        {
            _backCommand = new Command(GoBackCommandName, "前に戻る(&B)", -1, new EventHandler(OnGoBack), null, Shortcut.None);
            _fwdCommand = new Command(GoForwardCommandName, "次に進む(&F)", -1, new EventHandler(OnGoForward), null, Shortcut.None);
            _offlineCommand = new Command(OfflineCommandName, "オフライン作業(&W)", -1, new EventHandler(OnToggleOffline), new EventHandler(UpdateBrowserCommands), Shortcut.None);
            _backCommand.Enabled = _fwdCommand.Enabled = false;
        }

        private void UpdateBrowserCommands(object sender, EventArgs e)
        {
            _offlineCommand.Checked = WebBrowser.Offline;
        }

        public event EventHandler CommandStateChanged;

        /// <summary>
        /// The specific CanGo... notification fires only when the enabled state really changes,
        /// while CommandStateChanged fires for every callback, including other command kinds.
        /// </summary>
        protected virtual void OnCommandStateChanged(CommandStateChangeConstants command, bool enabled)
        {
            switch (command)
            {
            case CommandStateChangeConstants.CSC_NAVIGATEFORWARD:
                if (GoForwardCommand.Enabled != enabled)
                {
                    GoForwardCommand.Enabled = enabled;
                    OnCanGoForwardChanged(EventArgs.Empty);
                }
                break;
            case CommandStateChangeConstants.CSC_NAVIGATEBACK:
                if (GoBackCommand.Enabled != enabled)
                {
                    GoBackCommand.Enabled = enabled;
                    OnCanGoBackChanged(EventArgs.Empty);
                }
                break;
            }
            if (this.CommandStateChanged != null)
            {
                CommandStateChanged(this, EventArgs.Empty);
            }
        }

        protected virtual void OnCanGoBackChanged(EventArgs e)
        {
        }

        protected virtual void OnCanGoForwardChanged(EventArgs e)
        {
        }

        /// <summary>
        /// Any exception from the browser is swallowed, so the command then simply does nothing.
        /// </summary>
        private void OnGoBack(object sender, EventArgs e)
        {
            try
            {
                GoBack();
            }
            catch
            {
            }
        }

        private void OnGoForward(object sender, EventArgs e)
        {
            try
            {
                GoForward();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flips the browser's offline mode; the Checked state follows through
        /// UpdateBrowserCommands.
        /// </summary>
        private void OnToggleOffline(object sender, EventArgs e)
        {
            try
            {
                WebBrowser.Offline = !WebBrowser.Offline;
            }
            catch
            {
            }
        }

        #endregion

        #region Scroll

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ScrollPosition
        {
            // Uses the body's scrollTop when it is non-zero and otherwise reads documentElement,
            // so either scrolling element is found.
            get
            {
                IHTMLElement2 body = Body as IHTMLElement2;
                if (body != null)
                {
                    int y = body.scrollTop;
                    if (y != 0)
                    {
                        return y;
                    }
                }

                // Use Document.documentElement instead.
                // This fallback casts without a null check, so reading the position with no
                // document throws.
                IHTMLDocument3 doc = (IHTMLDocument3)Document;
                IHTMLElement2 documentElement = (IHTMLElement2)doc.documentElement;
                return documentElement.scrollTop;
            }
            set
            {
                // Writes only the body's scrollTop; with no body nothing happens, and a COM error
                // from the write is ignored.
                IHTMLElement2 body = Body as IHTMLElement2;
                if (body == null)
                {
                    return;
                }

                try
                {
                    body.scrollTop = value;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
            }
        }

        public void ScrollToTop()
        {
            ScrollPosition = 0;
        }

        /// <summary>
        /// Example: a 400-pixel-high control scrolls 350 pixels, keeping 50 pixels of overlap; a
        /// 40-pixel control scrolls the full 40.
        /// </summary>
        public bool ScrollPage(bool fDown)
        {
            int h = ClientSize.Height;
            if (h > 50)
            {
                h -= 50;
            }
            return ScrollBy(fDown ? h : -h);
        }

        /// <summary>
        /// Scrolls the document window by height and compares the position before and after,
        /// returning false when nothing moved, such as at either end of the page.
        /// </summary>
        public bool ScrollBy(int height)
        {
            int oldpos = ScrollPosition;
            IHTMLWindow2 window = this.HtmlDocument.IHTMLWindow2;
            window.scrollBy(0, height);
            return (ScrollPosition != oldpos);
        }

        #endregion

        #region WndProc

        /// <summary>
        /// The WM_APPCOMMAND message and the APPCOMMAND values used to map browser keys and mouse
        /// buttons to navigation.
        /// </summary>
        private const int WM_APPCOMMAND = 0x0319; // taken from winuser.h
        
        private const int APPCOMMAND_BROWSER_BACKWARD = 1;
        private const int APPCOMMAND_BROWSER_FORWARD = 2;
        private const int APPCOMMAND_BROWSER_REFRESH = 3;
        private const int APPCOMMAND_BROWSER_STOP = 4;
        private const int APPCOMMAND_BROWSER_SEARCH = 5;
        private const int APPCOMMAND_BROWSER_FAVORITES = 6;
        private const int APPCOMMAND_BROWSER_HOME = 7;

        /// <summary>
        /// Flag bits in the high word of lParam telling the input device; FAPPCOMMAND_MASK strips
        /// them before the command is matched.
        /// </summary>
        private const int FAPPCOMMAND_MOUSE = 0x8000;
        private const int FAPPCOMMAND_KEY = 0;
        private const int FAPPCOMMAND_OEM = 0x1000;
        private const int FAPPCOMMAND_MASK = 0xF000;

        protected override void WndProc(ref Message m)
        {

            if (m.Msg == WM_APPCOMMAND)
            {
                // A zero result means the message has not been handled yet.
                if (m.Result.ToInt32() == 0) // Not handled.
                {
                    try
                    {
                        // Example: lParam 0x80010000 gives a high word of 0x8001, and clearing the
                        // device bits leaves 1, the back command.
                        int cmd = (m.LParam.ToInt32() >> 16) & 0xFFFF;
                        switch (cmd & ~FAPPCOMMAND_MASK)
                        {
                        case APPCOMMAND_BROWSER_BACKWARD:
                            GoBack();
                            break;
                        case APPCOMMAND_BROWSER_FORWARD:
                            GoForward();
                            break;
                        case APPCOMMAND_BROWSER_STOP:
                            Stop();
                            break;
                        // Commands other than back, forward and stop, refresh included, go to the
                        // base handler unchanged.
                        default:
                            base.WndProc(ref m);
                            return;
                        }
                    }
                    catch
                    {
                    }
                    const int FAPPCOMMAND_SUCCESS = 1;
                    // Back, forward and stop set the result to 1 to report the command handled,
                    // even when the browser call threw.
                    m.Result = new IntPtr(FAPPCOMMAND_SUCCESS);
                    return;
                }
            }
            base.WndProc (ref m);
        }
        #endregion
    }
}
