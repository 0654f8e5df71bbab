using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Solveto.Data;
using Solveto.Drawing.Imaging;
using Solveto.IO;
using Solveto.Net;
using Solveto.Threading;
using Solveto.Web.Mail;
using Solveto.Windows.Forms;
using Solveto.Xml;
using Xunit;

namespace RalneRo.Tests
{
	public class SolvetoTests
	{
		static RssDocument Rss(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return new RssDocument(doc);
		}

		[Fact]
		public void RssDocumentReadsRss2RdfAndAtom()
		{
			RssDocument rss = Rss("<rss version='2.0'><channel><title>T2</title><link>http://a/</link>"
				+ "<item><title>I1</title><link>http://a/1</link><pubDate>Tue, 10 Jun 2003 04:00:00 GMT</pubDate></item></channel></rss>");
			Assert.Equal("T2", rss.Title);
			XmlNode item = rss.ItemNodes[0];
			Assert.Equal("I1", rss.GetItemTitle(item));
			Assert.Equal("http://a/1", rss.GetItemLink(item));
			// The pubDate is in GMT, so comparing in UTC gives 04:00 on any machine.
			Assert.Equal(new DateTime(2003, 6, 10, 4, 0, 0), rss.GetItemDateTime(item).ToUniversalTime());

			// In RSS 1.0 the items are siblings of the channel element. The second item has no
			// date.
			rss = Rss("<rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#' xmlns='http://purl.org/rss/1.0/' xmlns:dc='http://purl.org/dc/elements/1.1/'>"
				+ "<channel><title>T1</title></channel><item><title>R1</title><link>http://b/1</link><dc:date>2004-01-02T03:04:05Z</dc:date><dc:creator>me</dc:creator></item>"
				+ "<item><title>R2</title></item></rdf:RDF>");
			Assert.Equal("T1", rss.Title);
			Assert.Equal(2, rss.ItemNodes.Count);
			Assert.Equal("me", rss.GetItemCreator(rss.ItemNodes[0]));
			Assert.Equal(new DateTime(2004, 1, 2, 3, 4, 5), rss.GetItemDateTime(rss.ItemNodes[0]).ToUniversalTime());
			// A missing date gives DateTime.MinValue rather than an exception.
			Assert.Equal(DateTime.MinValue, rss.GetItemDateTime(rss.ItemNodes[1]));

			// In Atom the links are href attributes, the creator is author/name and the date comes
			// from created.
			rss = Rss("<feed xmlns='http://purl.org/atom/ns#'><title>TA</title><link href='http://c/'/>"
				+ "<entry><title>A1</title><link href='http://c/1'/><created>2005-05-06T07:08:09Z</created><author><name>Ann</name></author></entry></feed>");
			Assert.Equal("TA", rss.Title);
			Assert.Equal("http://c/", rss.HtmlUrl);
			item = rss.ItemNodes[0];
			Assert.Equal("http://c/1", rss.GetItemLink(item));
			Assert.Equal(new DateTime(2005, 5, 6, 7, 8, 9), rss.GetItemDateTime(item).ToUniversalTime());
			Assert.Equal("Ann", rss.GetItemCreator(item));
		}

		[Fact]
		public void DatesParse()
		{
			// 18:00 at +0900 is 09:00 UTC. The second form has a two-digit year, no seconds and no
			// weekday.
			Assert.Equal(new DateTime(2003, 6, 10, 9, 0, 0), DateTimeRfc822.Parse("Tue, 10 Jun 2003 18:00:00 +0900").ToUniversalTime());
			Assert.Equal(new DateTime(2003, 6, 10, 9, 0, 0), DateTimeRfc822.Parse("10 Jun 03 09:00 GMT").ToUniversalTime());
			Assert.Equal(new DateTime(2003, 6, 10, 9, 0, 0), DateTimeIso8601.Parse("2003-06-10T18:00+09:00").ToUniversalTime());
			Assert.Throws<FormatException>(() => DateTimeRfc822.Parse("yesterday"));
		}

		[Fact]
		public void ContentTypeParsesHeader()
		{
			ContentType ct = new ContentType("text/html; charset=Shift_JIS");
			Assert.True(ct.IsHtml);
			Assert.Equal("html", ct.SubType);
			Assert.Equal("Shift_JIS", ct.CharSetName);
		}

		[Fact]
		public void TransactionalFileStreamCommitsAndKeepsBackup()
		{
			// The directory is never created here, so the stream has to create it.
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string path = Path.Combine(dir, "data.xml");
			// The second commit keeps the first content as a backup named "data.1.xml", with the
			// number put before the extension.
			foreach (string text in new string[] { "old", "new" })
			{
				TransactionalFileStream stm = new TransactionalFileStream(path);
				byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
				stm.Write(bytes, 0, bytes.Length);
				stm.Commit();
			}
			Assert.Equal("new", File.ReadAllText(path));
			Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "data.1.xml")));
			// The rolled-back byte must never reach the committed file.
			TransactionalFileStream rolled = new TransactionalFileStream(path);
			rolled.WriteByte(1);
			rolled.Rollback();
			Assert.Equal("new", File.ReadAllText(path));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void DataHashIndexFindsRows()
		{
			DataTable table = new DataTable();
			DataColumn link = table.Columns.Add("link", typeof(string));
			table.Rows.Add("a");
			// The index is built after row "a" exists, so existing rows must be found. In Auto
			// mode rows added later are picked up too. It is not unique, so both "b" rows come
			// back in the order they were added.
			DataHashIndex index = new DataHashIndex(link, false, DataIndexUpdateMode.Auto);
			DataRow b1 = table.Rows.Add("b");
			DataRow b2 = table.Rows.Add("b");
			Assert.Same(table.Rows[0], index["a"]);
			Assert.Equal(new object[] { b1, b2 }, index.FindRows("b"));
			Assert.Empty(index.FindRows("c"));

			// Changing a key value moves the row under its new key, and deleting a row drops it.
			table.Rows[0]["link"] = "z";
			Assert.Null(index["a"]);
			Assert.Same(table.Rows[0], index["z"]);
			b1.Delete();
			Assert.Equal(new object[] { b2 }, index.FindRows("b"));
		}

		[Fact]
		public void ImageEditorConvertsTo8bpp()
		{
			using (ImageEditor editor = new ImageEditor())
			{
				// With an adaptive palette, exact colours have to survive the conversion.
				Bitmap bmp = new Bitmap(4, 4, PixelFormat.Format24bppRgb);
				bmp.SetPixel(0, 0, Color.Red);
				bmp.SetPixel(1, 0, Color.Blue);
				editor.Image = bmp;
				editor.ConvertTo(ImageEditor.ConvertMode.Adaptive8bpp);
				Bitmap result = (Bitmap)editor.Image;
				Assert.Equal(PixelFormat.Format8bppIndexed, result.PixelFormat);
				Assert.Equal(Color.Red.ToArgb(), result.GetPixel(0, 0).ToArgb());
				Assert.Equal(Color.Blue.ToArgb(), result.GetPixel(1, 0).ToArgb());
			}
			using (ImageEditor editor = new ImageEditor())
			{
				// An image left all black must still convert.
				editor.Image = new Bitmap(2, 2, PixelFormat.Format24bppRgb);
				editor.ConvertTo(ImageEditor.ConvertMode.Adaptive8bpp);
				Assert.Equal(Color.Black.ToArgb(), ((Bitmap)editor.Image).GetPixel(1, 1).ToArgb());
			}
			using (ImageEditor editor = new ImageEditor())
			{
				Bitmap bmp = new Bitmap(2, 2, PixelFormat.Format24bppRgb);
				// (250,5,5) is not expected in the fixed palette, so any clearly red entry is
				// accepted.
				bmp.SetPixel(0, 0, Color.FromArgb(250, 5, 5));
				editor.Image = bmp;
				editor.ConvertTo(ImageEditor.ConvertMode.Windows8bpp);
				Color red = ((Bitmap)editor.Image).GetPixel(0, 0);
				Assert.Equal(PixelFormat.Format8bppIndexed, editor.Image.PixelFormat);
				Assert.True(red.R > 200 && red.G < 60 && red.B < 60, red.ToString());
			}
			using (ImageEditor editor = new ImageEditor())
			{
				Bitmap bmp = new Bitmap(2, 2, PixelFormat.Format24bppRgb);
				bmp.SetPixel(0, 0, Color.Red);
				editor.Image = bmp;
				// Setting PixelFormat converts the image just as ConvertTo does.
				editor.PixelFormat = PixelFormat.Format8bppIndexed;
				Assert.Equal(PixelFormat.Format8bppIndexed, editor.Image.PixelFormat);
				Assert.Equal(Color.Red.ToArgb(), ((Bitmap)editor.Image).GetPixel(0, 0).ToArgb());
			}
		}

		[Fact]
		public void CommandManagerFillsMenuAndRunsHandler()
		{
			CommandManager manager = new CommandManager();
			int runs = 0;
			manager.Add("Go", "実行", delegate { runs++; });
			MainMenu menu = new MainMenu();
			// "-" is passed next to the command name and comes out as its own item with text "-".
			manager.AddTo(menu, "Go", "-");
			Assert.Equal("実行", menu.MenuItems[0].Text);
			Assert.Equal("-", menu.MenuItems[1].Text);
			// One run from the menu click and one from Execute make 2.
			menu.MenuItems[0].PerformClick();
			manager.Execute("Go");
			Assert.Equal(2, runs);
		}

		[Fact]
		public void CommandManagerUpdatesOnlyOnItsOwnThread()
		{
			CommandManager manager = new CommandManager();
			Thread updatedOn = null;
			// The update delegate must run only on the thread that created the manager.
			manager.Add("Update", "更新", delegate { }, delegate { updatedOn = Thread.CurrentThread; });
			// The splash screen's message loop on its own thread: Mono raises Idle there too.
			Thread idleOn = null;
			EventHandler idle = delegate { idleOn = Thread.CurrentThread; };
			using (ThreadedApplication splash = new ThreadedApplication("起動しています..."))
			{
				Application.Idle += idle;
				// Waits up to 250 × 20 ms = 5 s for the splash thread's loop to raise Idle.
				for (int i = 0; i < 250 && idleOn == null; i++)
					Thread.Sleep(20);
				Application.Idle -= idle;
			}
			Assert.NotNull(idleOn);
			// Idle was raised on the splash thread, yet the update did not run.
			Assert.Null(updatedOn);
			Application.RaiseIdle(EventArgs.Empty);
			Assert.Same(Thread.CurrentThread, updatedOn);
		}

		class CountingNode : DelayedTreeNode
		{
			public int Fills;
			public CountingNode(string name) : base(name) { }
			protected override void FillChildNodes()
			{
				// Counts fills, so the test can require one fill across expand, collapse and
				// expand again.
				Fills++;
				Nodes.Add(new TreeNode("child"));
			}
		}

		[Fact]
		public void DelayedTreeViewFillsChildrenOnExpand()
		{
			using (DelayedTreeView tree = new DelayedTreeView())
			{
				CountingNode node = new CountingNode("root");
				tree.Nodes.Add(node);
				// Creates the handle before expanding the node.
				tree.CreateControl();
				Assert.Equal(0, node.Fills);
				node.Expand();
				node.Collapse();
				node.Expand();
				Assert.Equal(1, node.Fills);
				Assert.Equal("child", node.Nodes[0].Text);
				// FindNode takes node texts joined by '/', and an unknown path gives null.
				Assert.Same(node.Nodes[0], tree.FindNode("root/child"));
				Assert.Null(tree.FindNode("root/missing"));
			}
		}

		[Fact]
		public void ThreadQueueRunsQueuedWork()
		{
			// Runs on two threads. IsBackground keeps its threads from holding the process open.
			ThreadQueue queue = new ThreadQueue(2);
			queue.IsBackground = true;
			int sum = 0;
			for (int i = 1; i <= 10; i++)
				queue.Enqueue(new WaitCallback(delegate(object n) { Interlocked.Add(ref sum, (int)n); }), i);
			// 1 + 2 + … + 10 = 55. The poll (up to 100 × 20 ms = 2 s) covers callbacks still
			// running once the queue is empty.
			queue.WaitQueueEmpty();
			for (int i = 0; i < 100 && sum != 55; i++)
				Thread.Sleep(20);
			Assert.Equal(55, sum);
		}

		class MemoryFormState : FormState
		{
			public string Stored;
			public MemoryFormState(Form form) : base(form) { }
			/// <summary>
			/// Keeps the saved string in a field so the test can read it exactly.
			/// </summary>
			protected override string LoadValue() { return Stored; }
			protected override void SaveValue(string value) { Stored = value; }
		}

		[Fact]
		public void FormStateSavesAndRestoresBounds()
		{
			string stored;
			using (Form form = new Form())
			{
				MemoryFormState state = new MemoryFormState(form);
				form.StartPosition = FormStartPosition.Manual;
				form.Bounds = new Rectangle(30, 40, 320, 240);
				state.Save();
				stored = state.Stored;
			}
			// Format: left, top, width, height, window state.
			Assert.Equal("30,40,320,240,Normal", stored);
			using (Form form = new Form())
			{
				MemoryFormState state = new MemoryFormState(form);
				state.Stored = stored;
				Assert.True(state.Load());
				Assert.Equal(new Rectangle(30, 40, 320, 240), form.Bounds);
			}
		}

		[Fact]
		public void XmlIdentityPathsExifAndTraceHelpers()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<a x='1'><b>text</b></a>");
			Assert.Contains("<a x=\"1\"><b>text</b></a>", IdentityXslTransform.ToString(doc.CreateNavigator()));

			Assert.True(IOUtilities.IsParentOf("/a", "/a/b"));
			// "/ab" starts with the same characters but is not inside "/a".
			Assert.False(IOUtilities.IsParentOf("/a", "/ab"));
			// Each invalid character becomes '_'.
			Assert.Equal("a_b_c_", IOUtilities.ReplaceInvalidPathChars("a/b?c*"));
			// EXIF dates use ':' between year, month and day.
			Assert.Equal(new DateTime(2004, 5, 31, 14, 22, 10), Exif.GetDateTimeValue("2004:05:31 14:22:10"));
			Assert.Equal(RotateFlipType.Rotate90FlipX, Exif.GetRotateFlipType(5));
			Assert.Equal(RotateFlipType.Rotate270FlipX, Exif.GetRotateFlipType(7));

			System.IO.StringWriter trace = new System.IO.StringWriter();
			System.Diagnostics.TextWriterTraceListener listener = new System.Diagnostics.TextWriterTraceListener(trace);
			System.Diagnostics.Trace.Listeners.Add(listener);
			try
			{
				// Begin and End entries are named after the first argument, around the using
				// block.
				using (new Solveto.Diagnostics.TraceTime("Work", "Test"))
					Thread.Sleep(20);
				// Flushed so the StringWriter holds the entries before they are read.
				listener.Flush();
			}
			finally
			{
				System.Diagnostics.Trace.Listeners.Remove(listener);
			}
			Assert.Contains("Work.Begin", trace.ToString());
			Assert.Contains("Work.End", trace.ToString());
		}

		[Fact]
		public void ThreadedApplicationShowsSplashOnItsOwnThread()
		{
			using (ThreadedApplication splash = new ThreadedApplication("起動しています..."))
			{
				Form form = splash.MainForm;
				Assert.IsType<SimpleMessageForm>(form);
				// The label is set on the splash thread, so this polls for up to 2 s.
				for (int i = 0; i < 100 && ((SimpleMessageForm)form).LabelText != "起動しています..."; i++)
					Thread.Sleep(20);
				Assert.Equal("起動しています...", ((SimpleMessageForm)form).LabelText);
			}
		}
	}
}
