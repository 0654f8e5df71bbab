using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using RalneRo.Core;
using Solveto.Web.Mail;
using Xunit;

namespace RalneRo.Tests
{
	public class MailTests
	{
		/// <summary>
		/// Port 0 lets the system pick a free port. It is released at once for the server, so
		/// another process could take it in between.
		/// </summary>
		static int FreePort()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		class Client : IDisposable
		{
			readonly TcpClient tcp;
			readonly StreamReader reader;
			readonly Stream stream;

			public Client(int port)
			{
				// The server listens anew after each session, so a connection may be refused or
				// reset in between.
				for (int i = 0; ; i++)
				{
					try
					{
						tcp = new TcpClient("127.0.0.1", port);
						stream = tcp.GetStream();
						reader = new StreamReader(stream, Encoding.ASCII);
						Assert.StartsWith("+OK", reader.ReadLine());
						break;
					}
					catch (Exception ex) when (ex is SocketException || ex is IOException)
					{
						// Up to about a hundred retries, 20 ms apart, before the failure is
						// rethrown.
						if (i > 100)
							throw;
						System.Threading.Thread.Sleep(20);
					}
				}
			}

			public string Send(string command)
			{
				byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n");
				stream.Write(bytes, 0, bytes.Length);
				return reader.ReadLine();
			}

			public string[] Lines()
			{
				var lines = new System.Collections.Generic.List<string>();
				// A multi-line answer ends with a line holding a single dot.
				for (string line; (line = reader.ReadLine()) != "."; )
					lines.Add(line);
				return lines.ToArray();
			}

			public void Dispose()
			{
				tcp.Close();
			}
		}

		/// <summary>
		/// "Subject: " is 9 characters. Only a single UTF-8 Base64 encoded word is decoded; any
		/// other subject is returned as it stands.
		/// </summary>
		static string Subject(string[] message)
		{
			string subject = message.First(l => l.StartsWith("Subject: ")).Substring(9);
			Match m = Regex.Match(subject, @"^=\?UTF-8\?B\?(.*)\?=$");
			return m.Success ? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)) : subject;
		}

		[Fact]
		public void Pop3ServerServesUnreadItems()
		{
			News news = CoreTests.NewNews();
			news.UserOptions.IsMailUnread = true;
			Channel source = news.RootChannel.AddChild(new Uri("http://127.0.0.1/a"), true);
			NewsDataSet.NewsRow first = CoreTests.AddItem(news, source, "最初の記事", "http://127.0.0.1/1");
			NewsDataSet.NewsRow second = CoreTests.AddItem(news, source, "次の記事", "http://127.0.0.1/2");
			// The log items are marked read so that only the two feed items count as unread.
			news.ErrorChannel.MarkReadAll();
			int port = FreePort();

			news.UserOptions.Pop3Port = port;
			news.CheckPop3Server();
			// Nothing listens on the port yet, so the server below is the one the client reaches.
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Close());

			using (Pop3Server server = new Pop3Server(news))
			{
				server.ListenAddress = IPAddress.Loopback;
				server.Port = port;
				server.Enabled = true;
				using (Client client = new Client(port))
				{
					// Encoding.ASCII turns the non-ASCII user name into question marks on the
					// wire.
					Assert.StartsWith("+OK", client.Send("USER 読者"));
					Assert.StartsWith("+OK", client.Send("PASS x"));
					Assert.StartsWith("+OK 2 ", client.Send("STAT"));
					Assert.Equal("+OK", client.Send("LIST"));
					Assert.Equal(2, client.Lines().Length);
					Assert.Equal("+OK", client.Send("UIDL"));
					Assert.Equal(2, client.Lines().Select(l => l.Split(' ')[1]).Distinct().Count());
					Assert.StartsWith("-ERR", client.Send("XYZZY"));
					string[] subjects = new string[2];
					for (int i = 1; i <= 2; i++)
					{
						Assert.StartsWith("+OK", client.Send("RETR " + i));
						subjects[i - 1] = Subject(client.Lines());
					}
					Assert.Equal(new[] { "[RalneRo] 最初の記事", "[RalneRo] 次の記事" }.OrderBy(t => t), subjects.OrderBy(t => t));
					// A message deleted in this session can no longer be retrieved.
					Assert.StartsWith("+OK", client.Send("DELE 1"));
					Assert.StartsWith("-ERR", client.Send("RETR 1"));
					Assert.StartsWith("+OK", client.Send("QUIT"));
				}
				// Served items turn read after the session, possibly on another thread, so this
				// waits for them.
				HtmlControlTests.Pump(() => !NewsItem.IsUnread(first) && !NewsItem.IsUnread(second));

				using (Client client = new Client(port))
				{
					client.Send("USER 読者");
					client.Send("PASS x");
					// Items already read are no longer offered.
					Assert.StartsWith("+OK 0 ", client.Send("STAT"));
					client.Send("QUIT");
				}
			}
		}
	}
}
