// Stand-in for the SHDocVw interop assembly of Internet Explorer's WebBrowser control and shell
// windows, which this machine lacks: the event interface the control's sink implements, the
// command and state enumerations, and the list of open Internet Explorer windows, which is empty
// here since there is no Internet Explorer.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	[Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface DWebBrowserEvents2
	{
		void StatusTextChange(string Text);
		void ProgressChange(int Progress, int ProgressMax);
		void CommandStateChange(int Command, bool Enable);
		void DownloadBegin();
		void DownloadComplete();
		void TitleChange(string Text);
		void PropertyChange(string szProperty);
		void BeforeNavigate2(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);
		void NewWindow2(ref object ppDisp, ref bool Cancel);
		void NavigateComplete2(object pDisp, ref object URL);
		void DocumentComplete(object pDisp, ref object URL);
		void OnQuit();
		void OnVisible(bool Visible);
		void OnToolBar(bool ToolBar);
		void OnMenuBar(bool MenuBar);
		void OnStatusBar(bool StatusBar);
		void OnFullScreen(bool FullScreen);
		void OnTheaterMode(bool TheaterMode);
		void WindowSetResizable(bool Resizable);
		void WindowSetLeft(int Left);
		void WindowSetTop(int Top);
		void WindowSetWidth(int Width);
		void WindowSetHeight(int Height);
		void WindowClosing(bool IsChildWindow, ref bool Cancel);
		void ClientToHostWindow(ref int CX, ref int CY);
		void SetSecureLockIcon(int SecureLockIcon);
		void FileDownload(ref bool Cancel);
		void NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel);
		void PrintTemplateInstantiation(object pDisp);
		void PrintTemplateTeardown(object pDisp);
		void UpdatePageStatus(object pDisp, ref object nPage, ref object fDone);
		void PrivacyImpactedStateChange(bool bImpacted);
	}

	public enum tagREADYSTATE
	{
		READYSTATE_UNINITIALIZED = 0,
		READYSTATE_LOADING = 1,
		READYSTATE_LOADED = 2,
		READYSTATE_INTERACTIVE = 3,
		READYSTATE_COMPLETE = 4,
	}

	public enum OLECMDID
	{
		/// <summary>
		/// Only the zoom command is defined here; the real enumeration holds many more command IDs.
		/// </summary>
		OLECMDID_ZOOM = 19,
	}

	[Flags]
	public enum OLECMDF
	{
		OLECMDF_SUPPORTED = 1,
		OLECMDF_ENABLED = 2,
		OLECMDF_LATCHED = 4,
	}

	public enum OLECMDEXECOPT
	{
		OLECMDEXECOPT_DODEFAULT = 0,
	}

	public enum CommandStateChangeConstants
	{
		CSC_UPDATECOMMANDS = -1,
		CSC_NAVIGATEFORWARD = 1,
		CSC_NAVIGATEBACK = 2,
	}

	public interface IWebBrowser2
	{
		string LocationName { get; }
		string LocationURL { get; }
		string Name { get; }
	}

	public interface InternetExplorer : IWebBrowser2
	{
	}

	public interface ShellWindows : IEnumerable
	{
	}

	/// <summary>The open Internet Explorer windows: none here.</summary>
	public class ShellWindowsClass : ShellWindows
	{
		public IEnumerator GetEnumerator()
		{
			// Enumerates no windows here; the real ShellWindows lists the open Internet Explorer
			// and File Explorer windows.
			return new ArrayList().GetEnumerator();
		}
	}
}
