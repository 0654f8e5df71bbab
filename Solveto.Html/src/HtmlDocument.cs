/*
 * Wraps an MSHTML document object and exposes its window, body, cookies, links and location
 * through typed properties. The document is either one handed over by an HtmlControl or a new
 * HTMLDocument this class creates. Both constructors register the instance itself as the handler
 * of five document events. The document then calls DefaultMethod, which reads the window's current
 * event object and raises the matching .NET event. Content is streamed in through
 * IPersistStreamInit or written with an HtmlDocumentWriter, and Dispose clears the handlers and
 * releases the COM references only for a document the instance created.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Specialized;
using NorneRio;
using mshtml;

namespace Solveto.Html {
	public class HtmlDocument : IDisposable {
        public readonly HtmlControl HtmlControl;
        /// <summary>
        /// The object as received or created; the same object cast to IHTMLDocument2 is kept in
        /// _IHTMLDocument2, and IPersistStreamInit and ICustomDoc are obtained by casting this
        /// field on demand.
        /// </summary>
        private object _Document;

        public IHTMLEventObj EventObj
        {
            get {
                // Null when the document has no parent window; otherwise the window's current
                // event object, which DefaultMethod reads while an event is being dispatched.
                IHTMLWindow2 window=Window;
                if (window==null) return(null);
                return(window.@event); // IHTMLWindow2.event
            }
        }
        
        public string WindowName
        {
            get {
                // Unlike EventObj there is no null test here, so with no parent window both
                // accessors throw NullReferenceException.
                IHTMLWindow2 window=IHTMLWindow2;
                return(window.name);
            }
            set {
                IHTMLWindow2 window=IHTMLWindow2;
                window.name=value;
            }
        }

        /// <summary>
        /// Returns HEAD element.
        /// </summary>
        public IHTMLElement Head {
            get {
                // tags returns every HEAD element and item(null,0) takes the one at index 0, so
                // only the first is returned.
                IHTMLElementCollection tags=(IHTMLElementCollection)IHTMLDocument2.all.tags("head");
                IHTMLElement head=(IHTMLElement)tags.item(null,0);
                return(head);
            }
        }

        public string BodyInnerHtml
        {
            get {
                    return IHTMLDocument2.body.innerHTML;
            }
            set {
                    IHTMLDocument2.body.innerHTML=value;
            }
        }

        public void Dispose() {
            // Handlers are cleared first because AttachHandlers(null) still reads _IHTMLDocument2,
            // which is nulled just below.
            DetachHandlers();
            if (_IHTMLDocument2!=null) {
                // When both fields hold the same wrapper, the reference test skips this release so
                // that wrapper is released once, in the block below.
                if (ReleaseOnDetach && (object)_IHTMLDocument2!=_Document)
                    Marshal.ReleaseComObject(_IHTMLDocument2);
                _IHTMLDocument2=null;
            }
            if (_Document!=null) {
                if (ReleaseOnDetach)
                    Marshal.ReleaseComObject(_Document);
                _Document=null;
            }
		}

        /// <summary>
        /// Wraps a document owned elsewhere: ReleaseOnDetach stays false, so Dispose clears
        /// handlers and fields but releases no COM reference; the cast throws InvalidCastException
        /// when doc is not an IHTMLDocument2.
        /// </summary>
        public HtmlDocument(HtmlControl parent,object doc) {
            HtmlControl=parent;
		    if (doc == null)
			    throw new ArgumentNullException("doc");

            _Document=doc;
            _IHTMLDocument2=(IHTMLDocument2)doc;
            ReleaseOnDetach=false;

            AttachHandlers();
        }
        
        /// <summary>
        /// Creates and owns a new MSHTML document, so ReleaseOnDetach is true and Dispose releases
        /// it.
        /// </summary>
        public HtmlDocument() {
            this._Document=new HTMLDocument();
            this._IHTMLDocument2=(IHTMLDocument2)this._Document;
            this.ReleaseOnDetach=true;
            this.AttachHandlers();
        }

        private IHTMLDocument2 _IHTMLDocument2; // always IHTMLDocument2
        /// <summary>
        /// True only for a document this instance created; read by Dispose to decide whether to
        /// release the COM references.
        /// </summary>
        private bool ReleaseOnDetach;
        
        /// <summary>
        /// Returns object which is used by implementation.
        /// </summary>
        public object DocumentObject {
            get { return(_Document); }
        }
        
        [Obsolete("Use IHTMLDocument2 instead")]
        public IHTMLDocument2 Document {
            get { return(IHTMLDocument2); }
        }

        ///<summary>
        /// Returns IHTMLDocument2
        ///</summary> 
        public IHTMLDocument2 IHTMLDocument2 {
            get {
                return(_IHTMLDocument2);
            }
        }

        /// <summary>
        /// Return WindowObject
        /// </summary>
        public IHTMLWindow2 Window {
            get { return(IHTMLWindow2); }
        }

        /// <summary>
        /// Returns WindowObject
        /// like JS document.parentWindow
        /// </summary>
        public IHTMLWindow2 IHTMLWindow2 {
            get {
                IHTMLDocument2 doc=IHTMLDocument2;
	            if (doc==null) 
	                return(null);
	            else
	                return(doc.parentWindow); // IHTMLDocument2.parentWindow
            }
        }

        /// <summary>
        /// With fInit true, InitNew puts the document into a fresh state before loading.
        /// StreamMarshaler turns the managed stream into a native stream pointer, and the finally
        /// block frees that native wrapper even when Load throws.
        /// </summary>
        public void Load(Stream stm,bool fInit) {
            IPersistStreamInit iPersistStreamInit=IPersistStreamInit;

            // test if document is loading first time
            if (fInit)
		    iPersistStreamInit.InitNew();
		        
		    ICustomMarshaler m=StreamMarshaler.GetInstance(null);
            IntPtr ptr=m.MarshalManagedToNative(stm);
            try {
		    	iPersistStreamInit.Load(ptr);
            } finally {
                m.CleanUpNativeData(ptr);
            }
        }
        
        public void BeginLoad(Stream stm) {
            // Runs on a thread-pool thread with fInit false, so InitNew is not called on this path
            // and the call returns before loading ends.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.LoadObj),stm);
        }
        
        private void LoadObj(object stm) {
            Load((Stream)stm, false);
        }

        /// <summary>
        /// readOnly IPersistStreamInit of HtmlDocument COM object.
        /// </summary>
        private IPersistStreamInit IPersistStreamInit {
            get { return((IPersistStreamInit)_Document); }
        }

        public TextWriter CreateTextWriter() {
            // The writer sends text through document.write and calls close on the document when it
            // is disposed.
            return(new HtmlDocumentWriter(this));
        }

        public void ExecuteScript(string code) {
            Window.execScript(code,null);
        }

        public string LocationUrl {
            get {
                // location is cast to IHTMLLocation to read href, the full URL of the document.
                return (((IHTMLLocation)IHTMLDocument2.location).href);
            }
        }
        public Uri LocationUri {
            get {
                // The second argument marks the string as already escaped; an empty or relative
                // URL throws UriFormatException.
                return new Uri(LocationUrl,true);
            }
        }

        public string Cookie {
            get { return(IHTMLDocument2.cookie); }
            set { IHTMLDocument2.cookie=value; }
        }

        public IDictionary Cookies {
            get {
                // A new case-insensitive dictionary is built on every read, so changes to it do
                // not reach the document's cookie.
                HybridDictionary dic=new HybridDictionary(true); // i.IgnoreCase
                ParseCookie(dic);
                return(dic);
            }
        }

        private void ParseCookie(IDictionary dic) {
            string cookie=Cookie;
            int i;
            // Example: "sid=42; Theme=dark; SID=7" gives sid → "42" and Theme → "dark", because
            // keys compare case-insensitively; a segment with no '=' or starting with '=' (i <= 0)
            // is skipped.
            foreach (string s in cookie.Split(';')) {
                i=s.IndexOf('=');
                if (i>0) {
                    // A name repeated for another path keeps its first value, the one of the
                    // most specific path.
                    string name=s.Substring(0,i).Trim();
                    if (!dic.Contains(name))
                        dic.Add(name,s.Substring(i+1).Trim());
                }
            }
        }

        // sets target of all links
        public void ChangeLinkTarget(string target) {
            // The links also hold an image map's area elements, which are no anchors.
            foreach (object o in IHTMLDocument2.links) {
                IHTMLAnchorElement a=o as IHTMLAnchorElement;
                if (a!=null)
                    a.target=target;
            }
        }

        /// <summary>
        /// Get links (URLs)
        /// </summary>
        /// <param name="rel">5.13 Link Types, null to return all types.</param>
        public void GetLinks(ArrayList urls, string rel) {
            // Appends absolute Uris to urls without clearing it, and adds nothing when there is no
            // document or no LINK collection; rel is compared case-insensitively, so "Stylesheet"
            // matches rel="stylesheet".
            IHTMLDocument2 doc=IHTMLDocument2;
            if (doc==null) return;
            IHTMLElementCollection links=doc.all.tags("link") as IHTMLElementCollection;
            if (links==null)
                return;

            // Throws UriFormatException when the document location is not a valid absolute URL.
            Uri uriBase=LocationUri;
            foreach (object o in links) {
                IHTMLLinkElement link=o as IHTMLLinkElement;
                if (link!=null) {
                    if (rel==null || string.Compare(rel,link.rel,true)==0) {
                        // getAttribute is different -> not resolving to current
                        string href=link.href;
                        if (href!=null && href.Length>0) {
                            Uri uri=new Uri(uriBase,href);
                            urls.Add(uri);                                
                        }
                    }
                }
            }
        }

        internal void AttachHandlers() {
            // Registers this instance as the handler object; called by both constructors and by
            // HtmlDocumentWriter after its first write.
            AttachHandlers(this);
        }

        /// <summary>
        /// Backing delegates for the five events; each stays null while nobody is subscribed.
        /// </summary>
        private HtmlEventHandler _click=null;
        private HtmlEventHandler _mouseDown=null;
        private HtmlEventHandler _mouseOver=null;
        private HtmlEventHandler _mouseOut=null;
        private HtmlEventHandler _keyPress=null;

        public event HtmlEventHandler Click {
            // Synchronized accessors lock on this instance, so concurrent adds and removes do not
            // lose delegates.
            [MethodImpl(MethodImplOptions.Synchronized)] add { _click+=value; }
            [MethodImpl(MethodImplOptions.Synchronized)] remove { _click-=value; }
        }

        public event HtmlEventHandler MouseDown {
            [MethodImpl(MethodImplOptions.Synchronized)] add { _mouseDown+=value; }
            [MethodImpl(MethodImplOptions.Synchronized)] remove { _mouseDown-=value; }
        }

        public event HtmlEventHandler MouseOver {
            [MethodImpl(MethodImplOptions.Synchronized)] add { _mouseOver+=value; }
            [MethodImpl(MethodImplOptions.Synchronized)] remove { _mouseOver-=value; }
        }

        public event HtmlEventHandler MouseOut {
            [MethodImpl(MethodImplOptions.Synchronized)] add { _mouseOut+=value; }
            [MethodImpl(MethodImplOptions.Synchronized)] remove { _mouseOut-=value; }
        }

        public event HtmlEventHandler KeyPress {
            [MethodImpl(MethodImplOptions.Synchronized)] add { _keyPress+=value; }
            [MethodImpl(MethodImplOptions.Synchronized)] remove { _keyPress-=value; }
        }

        /// <summary>
        /// Detach all event handlers.
        /// </summary>
        private void DetachHandlers() {
            // Passing null takes this instance off all five event properties.
            AttachHandlers(null);
        }

        /// <summary>
        /// Sets the given object as handler of the document events.
        /// </summary>
        private void AttachHandlers(object obj) {
            // Every property gets the same object, and MSHTML calls that object's default dispatch
            // member (DispId 0) for each event; that is why DefaultMethod carries that id.
            IHTMLDocument2 doc=IHTMLDocument2;
            if (doc==null) return;
            doc.onclick=obj;
            doc.onmousedown=obj;
            doc.onmouseover=obj;
            doc.onmouseout=obj;
            doc.onkeypress=obj;
        }

        /// <summary>
        /// Called by the document for every attached event.
        /// </summary>
        [DispId(0)]
        public virtual void DefaultMethod() {
            // The event type picks the On* method to run; a type outside the switch is ignored,
            // and every HtmlEventArgs wraps the same event object.
            IHTMLEventObj e=EventObj;
            switch (e.type) {
                case "click":
                    OnClick(new HtmlEventArgs(e));
                    break;
                case "mousedown":
                    OnMouseDown(new HtmlEventArgs(e));
                    break;
                case "mouseover":
                    OnMouseOver(new HtmlEventArgs(e));
                    break;
                case "mouseout":
                    OnMouseOut(new HtmlEventArgs(e));
                    break;
                case "keypress":
                    OnKeyPress(new HtmlEventArgs(e));
                    break;
            }
        }

        protected virtual void OnClick(HtmlEventArgs e) {
            // The null test skips the call when no handler is subscribed; the method is protected
            // virtual, so a subclass can change the routing.
            if (_click!=null)
                _click(this,e);
        }

        protected virtual void OnMouseDown(HtmlEventArgs e) {
            if (_mouseDown!=null)
                _mouseDown(this,e);
        }

        protected virtual void OnMouseOver(HtmlEventArgs e) {
            if (_mouseOver!=null)
                _mouseOver(this,e);
        }

        protected virtual void OnMouseOut(HtmlEventArgs e) {
            if (_mouseOut!=null)
                _mouseOut(this,e);
        }

        protected virtual void OnKeyPress(HtmlEventArgs e) {
            if (_keyPress!=null)
                _keyPress(this,e);
        }

        private ICustomDoc ICustomDoc {
            // This is a hard cast that throws InvalidCastException when the document lacks
            // ICustomDoc, whereas SetUIHandler uses as and reports that case with false.
            get { return((ICustomDoc)DocumentObject); }
        }

		internal bool SetUIHandler(IDocHostUIHandler handler) {
            // Installs a host UI handler on the document: returns false, changing nothing, when
            // the document does not implement ICustomDoc, and true otherwise.
            ICustomDoc iCstDoc = DocumentObject as ICustomDoc;
            if (iCstDoc == null) return false;
            iCstDoc.SetUIHandler(handler);
            return true;
        }
    }
}
