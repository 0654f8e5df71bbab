/*
 * Lists open shell browser windows through ShellWindows and wraps each as an InternetExplorer
 * holding one COM reference, which Dispose releases. GetInternetExplorers hands the wrappers to
 * the caller, who is left to dispose them. GetLocationUris builds the wrappers, reads each
 * location and disposes each one itself. The properties read location and names straight from the
 * wrapped object.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using SHDocVw;

namespace Solveto.Html {
	public class InternetExplorer : IDisposable {
	    private SHDocVw.InternetExplorer _ie;

        /// <summary>
        /// Private, so instances come only from GetInternetExplorers.
        /// </summary>
        private InternetExplorer(SHDocVw.InternetExplorer ie) {
            this._ie=ie;
        }
        
        public void Dispose() {
            if (_ie!=null) {
                Marshal.ReleaseComObject(_ie);
                _ie=null;
            }
        }

        public static InternetExplorer[] GetInternetExplorers() {
            ShellWindows windows=new ShellWindowsClass();
            ArrayList list=new ArrayList();
            foreach (SHDocVw.InternetExplorer ie in windows) {
                list.Add(new InternetExplorer(ie));
            }
            // The collection's own reference is released once the wrappers are built; the wrappers
            // keep their window references.
            if (Marshal.IsComObject(windows))
                Marshal.ReleaseComObject(windows);
            return((InternetExplorer[])list.ToArray(typeof(InternetExplorer)));
        }

        public static Uri[] GetLocationUris() {
            ArrayList al=new ArrayList();
            InternetExplorer[] explorers=GetInternetExplorers();
            foreach (InternetExplorer ie in explorers) {
                // Each window's reference is released right after its location is read; a window
                // with no location, such as a blank one, is left out.
                try {
                    al.Add(ie.LocationUri);
                }
                catch (UriFormatException) {
                }
                finally {
                    ie.Dispose();
                }
            }
            return((Uri[])al.ToArray(typeof(Uri)));
        }

        public string LocationURL {
            get {
                return (_ie.LocationURL);
            }
        }
        public Uri LocationUri {
            get {
                // Throws UriFormatException when the URL is empty or not absolute, the case
                // GetLocationUris skips.
                return(new Uri(LocationURL));
            }
        }

        public string LocationName {
            get {
                // LocationName and Name are read through the IWebBrowser2 interface of the same
                // wrapped object.
                return (((IWebBrowser2)_ie).LocationName);
            }
        }

        public string Name {
            get {
                return (((IWebBrowser2)_ie).Name);
            }
        }
     }
}
