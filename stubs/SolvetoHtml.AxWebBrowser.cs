// Stand-in for AxSHDocVw.AxWebBrowser, the Windows Forms host of Internet Explorer's WebBrowser
// ActiveX control, which this machine lacks (no COM, no Internet Explorer; Mono's AxHost throws
// on Linux, so this is a plain Control). It is not a browser: it keeps a history, loads file:,
// http:, https: and about:blank pages (and what the client site's TranslateUrl maps a URL to)
// into the HTMLDocument stand-in, follows clicked links (a new window's in a window of its own),
// and raises the control's events in the browser's order, one step per posted message:
// BeforeNavigate2, NavigateComplete2, TitleChange, DocumentComplete, CommandStateChange (through
// the advised sink), StatusTextChange. It paints the page's text.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using mshtml;
using SHDocVw;

namespace AxSHDocVw
{
	public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object sender, DWebBrowserEvents2_BeforeNavigate2Event e);
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object sender, DWebBrowserEvents2_NavigateComplete2Event e);
	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object sender, DWebBrowserEvents2_DocumentCompleteEvent e);
	public delegate void DWebBrowserEvents2_TitleChangeEventHandler(object sender, DWebBrowserEvents2_TitleChangeEvent e);
	public delegate void DWebBrowserEvents2_StatusTextChangeEventHandler(object sender, DWebBrowserEvents2_StatusTextChangeEvent e);
	public delegate void DWebBrowserEvents2_ProgressChangeEventHandler(object sender, DWebBrowserEvents2_ProgressChangeEvent e);
	public delegate void DWebBrowserEvents2_NavigateErrorEventHandler(object sender, DWebBrowserEvents2_NavigateErrorEvent e);
	public delegate void DWebBrowserEvents2_NewWindow2EventHandler(object sender, DWebBrowserEvents2_NewWindow2Event e);
	public delegate void DWebBrowserEvents2_FileDownloadEventHandler(object sender, DWebBrowserEvents2_FileDownloadEvent e);

	public class DWebBrowserEvents2_BeforeNavigate2Event
	{
		public object pDisp, uRL, flags, targetFrameName, postData, headers;
		public bool cancel;
	}

	public class DWebBrowserEvents2_NavigateComplete2Event
	{
		public object pDisp, uRL;
	}

	public class DWebBrowserEvents2_DocumentCompleteEvent
	{
		public object pDisp, uRL;
	}

	public class DWebBrowserEvents2_TitleChangeEvent
	{
		public string text;
	}

	public class DWebBrowserEvents2_StatusTextChangeEvent
	{
		public string text;
	}

	public class DWebBrowserEvents2_ProgressChangeEvent
	{
		public int progress, progressMax;
	}

	public class DWebBrowserEvents2_NavigateErrorEvent
	{
		public object pDisp, uRL, frame, statusCode;
		public bool cancel;
	}

	public class DWebBrowserEvents2_NewWindow2Event
	{
		public object ppDisp;
		public bool cancel;
	}

	public class DWebBrowserEvents2_FileDownloadEvent
	{
		public bool cancel;
	}

	public class AxWebBrowser : Control, ISupportInitialize
	{
		private readonly Ocx ocx;
		private readonly ArrayList history = new ArrayList();
		private int historyIndex = -1;
		private readonly Queue pending = new Queue();
		private HTMLDocument document;
		private string locationUrl = "";

		public AxWebBrowser()
		{
			ocx = new Ocx();
			BackColor = SystemColors.Window;
		}

		public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		public event DWebBrowserEvents2_TitleChangeEventHandler TitleChange;
		public event DWebBrowserEvents2_StatusTextChangeEventHandler StatusTextChange;
		/// <summary>
		/// ProgressChange, NavigateError, FileDownload, DownloadBegin and DownloadComplete are
		/// never raised here; the real control raises them while loading, downloading or failing to
		/// load a page.
		/// </summary>
		public event DWebBrowserEvents2_ProgressChangeEventHandler ProgressChange;
		public event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;
		public event DWebBrowserEvents2_NewWindow2EventHandler NewWindow2;
		public event DWebBrowserEvents2_FileDownloadEventHandler FileDownload;
		public event EventHandler DownloadBegin;
		public event EventHandler DownloadComplete;

		public void BeginInit() { }
		public void EndInit() { }

		public AxHost.State OcxState { get; set; }
		/// <summary>
		/// RegisterAsBrowser and Offline are only stored here, while in the real control Offline
		/// makes pages come from the local cache.
		/// </summary>
		public bool RegisterAsBrowser { get; set; }
		public bool Offline { get; set; }
		public tagREADYSTATE ReadyState { get; private set; }
		public object Document { get { return document; } }
		public string LocationURL { get { return locationUrl; } }

		public string LocationName
		{
			get
			{
				string title = document == null ? "" : document.title;
				return title.Length > 0 ? title : locationUrl;
			}
		}

		/// <summary>The browser object: one per control, the pDisp of its events.</summary>
		public object GetOcx()
		{
			return ocx;
		}

		public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			string url = Convert.ToString(URL);
			object flags = Flags is int ? Flags : (object)0;
			object target = TargetFrameName is string ? TargetFrameName : null;
			object postData = PostData as byte[];
			object headers = Headers is string ? Headers : null;
			Post(delegate { Navigate(url, -1, flags, target, postData, headers); });
		}

		public void GoBack()
		{
			if (historyIndex <= 0)
				throw new COMException("No page to go back to", unchecked((int)0x80004005));
			NavigateHistory(historyIndex - 1);
		}

		public void GoForward()
		{
			if (historyIndex < 0 || historyIndex >= history.Count - 1)
				throw new COMException("No page to go forward to", unchecked((int)0x80004005));
			NavigateHistory(historyIndex + 1);
		}

		/// <summary>
		/// Does nothing here; the real control stops any pending navigation or download.
		/// </summary>
		public void Stop()
		{
		}

		/// <summary>
		/// Level is ignored here; the real control uses it to decide how much of the cached page to
		/// revalidate.
		/// </summary>
		public void Refresh2(ref object Level)
		{
			if (historyIndex >= 0)
				NavigateHistory(historyIndex);
		}

		private void NavigateHistory(int index)
		{
			Post(delegate { Navigate((string)history[index], index, 0, null, null, null); });
		}

		/// <summary>
		/// Carries out no command here, zoom included, unlike the real control.
		/// </summary>
		public void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut)
		{
		}

		/// <summary>
		/// Reports every command as neither supported nor enabled, where the real control reports
		/// each command's actual state.
		/// </summary>
		public OLECMDF QueryStatusWB(OLECMDID cmdID)
		{
			return 0;
		}

		/// <summary>Runs the step on the UI thread, from its own message, once the handle exists.</summary>
		private void Post(MethodInvoker step)
		{
			if (IsHandleCreated)
				BeginInvoke(step);
			else
				pending.Enqueue(step);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			while (pending.Count > 0)
				BeginInvoke((MethodInvoker)pending.Dequeue());
		}

		/// <summary>
		/// A navigation to url; index is its place in the history, or -1 for a new page.
		/// </summary>
		private void Navigate(string url, int index, object flags, object target, object postData, object headers)
		{
			DWebBrowserEvents2_BeforeNavigate2Event before = new DWebBrowserEvents2_BeforeNavigate2Event();
			before.pDisp = ocx;
			before.uRL = url;
			before.flags = flags;
			before.targetFrameName = target;
			before.postData = postData;
			before.headers = headers;
			if (BeforeNavigate2 != null)
				BeforeNavigate2(this, before);
			if (before.cancel)
				return;
			if (index < 0)
			{
				if (historyIndex < history.Count - 1)
					history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
				history.Add(url);
				index = history.Count - 1;
			}
			historyIndex = index;
			ReadyState = tagREADYSTATE.READYSTATE_LOADING;
			// Load makes a plain GET, so post data and headers reach only BeforeNavigate2
			// handlers, whereas the real control sends them with the request.
			HTMLDocument loaded = new HTMLDocument(url, Load(url));
			Post(delegate
			{
				if (document != null)
					document.Changed -= new EventHandler(OnDocumentChanged);
				document = loaded;
				document.Browser = this;
				document.Changed += new EventHandler(OnDocumentChanged);
				locationUrl = url;
				Invalidate();
				DWebBrowserEvents2_NavigateComplete2Event navigated = new DWebBrowserEvents2_NavigateComplete2Event();
				navigated.pDisp = ocx;
				navigated.uRL = url;
				if (NavigateComplete2 != null)
					NavigateComplete2(this, navigated);
				Post(delegate
				{
					DWebBrowserEvents2_TitleChangeEvent title = new DWebBrowserEvents2_TitleChangeEvent();
					title.text = LocationName;
					if (TitleChange != null)
						TitleChange(this, title);
					Post(delegate
					{
						ReadyState = tagREADYSTATE.READYSTATE_COMPLETE;
						DWebBrowserEvents2_DocumentCompleteEvent complete = new DWebBrowserEvents2_DocumentCompleteEvent();
						complete.pDisp = ocx;
						complete.uRL = url;
						if (DocumentComplete != null)
							DocumentComplete(this, complete);
						Post(delegate
						{
							ocx.CommandStateChange(CommandStateChangeConstants.CSC_NAVIGATEBACK, historyIndex > 0);
							ocx.CommandStateChange(CommandStateChangeConstants.CSC_NAVIGATEFORWARD, historyIndex < history.Count - 1);
							Post(delegate
							{
								DWebBrowserEvents2_StatusTextChangeEvent status = new DWebBrowserEvents2_StatusTextChangeEvent();
								status.text = "";
								if (StatusTextChange != null)
									StatusTextChange(this, status);
							});
						});
					});
				});
			});
		}

		/// <summary>
		/// A clicked link: "_blank" asks for a new window and, unless that is cancelled, opens
		/// the page in a new top-level window; any other target opens it here.
		/// </summary>
		internal void FollowLink(string url, string target)
		{
			if (target == "_blank")
			{
				DWebBrowserEvents2_NewWindow2Event newWindow = new DWebBrowserEvents2_NewWindow2Event();
				if (NewWindow2 != null)
					NewWindow2(this, newWindow);
				// A handler's ppDisp is ignored and the page always opens in a fresh Form of this
				// class, while the real control shows it in the browser the handler puts in
				// ppDisp.
				if (!newWindow.cancel)
					OpenWindow(url);
				return;
			}
			Post(delegate { Navigate(url, -1, 0, target != null && target.Length > 0 ? target : null, null, null); });
		}

		/// <summary>
		/// A window of the browser's own, showing url in another browser, titled with the page's
		/// title.
		/// </summary>
		private static void OpenWindow(string url)
		{
			Form window = new Form();
			AxWebBrowser browser = new AxWebBrowser();
			browser.Dock = DockStyle.Fill;
			browser.TitleChange += delegate(object sender, DWebBrowserEvents2_TitleChangeEvent e) { window.Text = e.text; };
			window.Controls.Add(browser);
			window.Show();
			browser.FollowLink(url, null);
		}

		/// <summary>
		/// The HTML of url, after the client site's TranslateUrl: a file's text, or an http: or
		/// https: page in its charset, else an empty page.
		/// </summary>
		private string Load(string url)
		{
			string source = ocx.TranslateUrl(url);
			try
			{
				Uri uri;
				if (Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.IsFile)
					return File.ReadAllText(uri.LocalPath);
				if (uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
					using (WebResponse response = WebRequest.Create(uri).GetResponse())
					using (StreamReader reader = new StreamReader(response.GetResponseStream(), new Solveto.Net.ContentType(response.ContentType ?? "").Encoding ?? System.Text.Encoding.UTF8))
						return reader.ReadToEnd();
				if (Path.IsPathRooted(source) && File.Exists(source))
					return File.ReadAllText(source);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			catch (WebException)
			{
			}
			// A failed or unsupported load ends in this empty page with no NavigateError, where
			// the real control raises NavigateError and shows an error page.
			return "<html><head></head><body></body></html>";
		}

		private void OnDocumentChanged(object sender, EventArgs e)
		{
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (document == null)
				return;
			Rectangle r = ClientRectangle;
			r.Inflate(-4, -4);
			using (Brush brush = new SolidBrush(ForeColor))
				e.Graphics.DrawString(document.Text, Font, brush, r);
		}

		/// <summary>
		/// The browser object: the connection point for the event sink, and the OLE object
		/// and control that the host sets its client site on.
		/// </summary>
		private class Ocx : UCOMIConnectionPointContainer, UCOMIConnectionPoint, Solveto.Html.IOleObject, Solveto.Html.IOleControl
		{
			private readonly Hashtable sinks = new Hashtable();
			private int nextCookie = 1;
			private object clientSite;

			public void CommandStateChange(CommandStateChangeConstants command, bool enable)
			{
				foreach (DWebBrowserEvents2 sink in new ArrayList(sinks.Values))
					sink.CommandStateChange((int)command, enable);
			}

			public string TranslateUrl(string url)
			{
				Solveto.Html.IDocHostUIHandler handler = clientSite as Solveto.Html.IDocHostUIHandler;
				if (handler == null)
					return url;
				IntPtr translated;
				if (handler.TranslateUrl(0, url, out translated) != Solveto.Html.HRESULT.S_OK || translated == IntPtr.Zero)
					return url;
				string result = Marshal.PtrToStringUni(translated);
				Marshal.FreeCoTaskMem(translated);
				return result;
			}

			public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum)
			{
				throw new NotSupportedException();
			}

			public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
			{
				if (riid != typeof(DWebBrowserEvents2).GUID)
					throw new COMException("No such connection point", unchecked((int)0x80040200));
				ppCP = this;
			}

			public void GetConnectionInterface(out Guid pIID)
			{
				pIID = typeof(DWebBrowserEvents2).GUID;
			}

			public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC)
			{
				ppCPC = this;
			}

			public void Advise(object pUnkSink, out int pdwCookie)
			{
				pdwCookie = nextCookie++;
				sinks[pdwCookie] = (DWebBrowserEvents2)pUnkSink;
			}

			public void Unadvise(int dwCookie)
			{
				sinks.Remove(dwCookie);
			}

			public void EnumConnections(out UCOMIEnumConnections ppEnum)
			{
				throw new NotSupportedException();
			}

			public void SetClientSite(Solveto.Html.IOleClientSite pClientSite)
			{
				clientSite = pClientSite;
			}

			public void GetControlInfo(IntPtr pCI) { }
			public void OnMnemonic(IntPtr pMsg) { }
			public void OnAmbientPropertyChange(int dispid) { }
			public void FreezeEvents(bool bFreeze) { }
		}
	}
}
