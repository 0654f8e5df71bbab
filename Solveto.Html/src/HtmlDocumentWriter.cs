/*
 * A TextWriter that feeds text into an HtmlDocument's MSHTML document through write and writeln,
 * and calls close on the document when disposed. After its first write it asks the HtmlDocument to
 * attach its event handlers again. Every other character overload funnels into Write(string).
 */
using System;
using System.IO;
using System.Text;
using mshtml;

namespace Solveto.Html {
    class HtmlDocumentWriter : TextWriter {
        HtmlDocument doc;
        IHTMLDocument2 IHTMLDocument2;
        bool HandlersAttached=false;

        public HtmlDocumentWriter(HtmlDocument document) {
            if (document == null)
                throw new ArgumentNullException("document");

            doc=document;
            IHTMLDocument2=doc.IHTMLDocument2;
        }

        public override Encoding Encoding {
           get {
              return Encoding.Unicode;
           }
        }

        protected override void Dispose(bool disposing) {
            // close ends the write sequence opened by the writes, and runs on every call to
            // Dispose.
            IHTMLDocument2.close();
            base.Dispose(disposing);
        }

        public override void Write(string value) {
		    IHTMLDocument2.write(value);
   	        // HandlersAttached limits this to the first write of this writer, while a new writer
   	        // attaches once more.
   	        if (!HandlersAttached) {
                doc.AttachHandlers();
                HandlersAttached=true;
            }
		}

		/// <summary>
		/// Single characters, character arrays and bare line ends go through Write(string) too.
		/// </summary>
		public override void Write(char value) {
		    Write(value.ToString());
		}

		public override void Write(char[] buffer, int index, int count) {
		    Write(new string(buffer, index, count));
		}

		public override void WriteLine(string value) {
		    IHTMLDocument2.writeln(value);
   	        if (!HandlersAttached) {
                doc.AttachHandlers();
                HandlersAttached=true;
            }
		}
    }
}
