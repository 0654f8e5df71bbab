using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RalneRo.Tests
{
	/// <summary>
	/// A small HTTP server at Prefix (127.0.0.1) that serves what the test puts in Pages and
	/// answers 304 to a request whose If-None-Match is the page's ETag.
	/// </summary>
	class TestHttpServer : IDisposable
	{
		public readonly Dictionary<string, KeyValuePair<string, byte[]>> Pages = new Dictionary<string, KeyValuePair<string, byte[]>>();
		public readonly List<System.Collections.Specialized.NameValueCollection> Requests = new List<System.Collections.Specialized.NameValueCollection>();
		public readonly string Prefix;
		/// <summary>A request for HeldPath waits until Release is set.</summary>
		public string HeldPath;
		public readonly ManualResetEvent Release = new ManualResetEvent(false);
		private readonly HttpListener Listener = new HttpListener();

		public TestHttpServer()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			Prefix = "http://127.0.0.1:" + port + "/";
			// Any host name, so that it also answers as a proxy for a server that can't be reached.
			Listener.Prefixes.Add("http://*:" + port + "/");
			Listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Put(string path, string contentType, string text)
		{
			Put(path, contentType, Encoding.UTF8.GetBytes(text));
		}

		public void Put(string path, string contentType, byte[] body)
		{
			lock (Pages)
				Pages[path] = new KeyValuePair<string, byte[]>(contentType, body);
		}

		private void Serve()
		{
			while (Listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = Listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
			}
		}

		/// <summary>
		/// Requests are answered each on a thread of its own, at once but for HeldPath's.
		/// </summary>
		private void Answer(HttpListenerContext ctx)
		{
			if (ctx.Request.Url.AbsolutePath == HeldPath)
				Release.WaitOne();
			HttpListenerResponse response = ctx.Response;
			KeyValuePair<string, byte[]> page;
			bool found;
			lock (Pages)
			{
				Requests.Add(ctx.Request.Headers);
				found = Pages.TryGetValue(ctx.Request.Url.AbsolutePath, out page);
			}
			string etag = "\"" + (found ? page.Value.Length : 0) + "\"";
			if (!found)
				response.StatusCode = 404;
			else if (ctx.Request.Headers["If-None-Match"] == etag)
				response.StatusCode = 304;
			else
			{
				response.ContentType = page.Key;
				response.AddHeader("ETag", etag);
				response.AddHeader("Last-Modified", "Tue, 10 Jun 2003 04:00:00 GMT");
				response.OutputStream.Write(page.Value, 0, page.Value.Length);
			}
			response.Close();
		}

		public void Dispose()
		{
			Listener.Close();
		}
	}
}
