/*
 * Runs one POP3 conversation over a connected socket. Run reads ASCII command lines and passes
 * each to Command, which answers through Reply until QUIT or the end of the stream. Before PASS
 * only USER, PASS and QUIT are accepted; PASS asks the factory for the user's store and sizes the
 * MarkRead and Delete bit arrays to its count. After login each command runs under the store's
 * SyncRoot lock. Retrievals and deletions are only recorded in the bit arrays, and the store sees
 * them in one Update call on QUIT.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Solveto.Web.Mail {
	/// <summary>
	/// One POP3 session (RFC 1939) with a client, over the store of the user who logged in.
	/// The store is created, updated and disposed on the session's thread.
	/// </summary>
	public class Pop3ServerSession: IDisposable {
		
		/// <summary>
		/// The NetworkStream is made with ownsSocket false, so it does not close this socket.
		/// </summary>
		private readonly Socket Socket;
		private readonly IMessageStoreFactory Factory;
		private NetworkStream Stream;
		private StreamReader Reader;
		/// <summary>
		/// Null until PASS; Command uses null to choose between the login commands and the mailbox
		/// commands.
		/// </summary>
		private IMessageStore Store;
		private string UserName;
		/// <summary>
		/// One bit per message, indexed from zero, sized at PASS; RSET clears Delete only.
		/// </summary>
		private BitArray MarkRead;
		private BitArray Delete;
		
		public Pop3ServerSession(Socket socket, IMessageStoreFactory factory)
		{
			this.Socket = socket;
			this.Factory = factory;
		}
		
		public void Dispose()
		{
			// Cleared before disposing so that a second Dispose does nothing.
			IDisposable store = this.Store as IDisposable;
			this.Store = null;
			if (store != null)
				store.Dispose();
		}
		
		/// <summary>
		/// Serves the client until QUIT or until it goes away.
		/// </summary>
		public void Run()
		{
			this.Stream = new NetworkStream(this.Socket, false);
			this.Reader = new StreamReader(this.Stream, Encoding.ASCII);
			try {
				Reply("+OK POP3 server ready");
				string line;
				// ReadLine gives null when the client closes; leaving without QUIT skips Update,
				// so no deletion is applied.
				while ((line = this.Reader.ReadLine()) != null) {
					if (!Command(line))
						break;
				}
			}
			catch (IOException) {
				// the client went away
			}
		}
		
		private void Reply(string line)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
			this.Stream.Write(bytes, 0, bytes.Length);
		}
		
		/// <summary>
		/// Answers one command line; false ends the session.
		/// </summary>
		private bool Command(string line)
		{
			// Runs of spaces give no empty entries; an empty line gives command "" and falls to
			// the default reply.
			string[] args = line.Trim().Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
			string command = args.Length > 0 ? args[0].ToUpperInvariant() : "";
			if (this.Store == null) {
				switch (command) {
				case "USER":
					if (args.Length < 2) {
						Reply("-ERR user name expected");
						break;
					}
					// Takes the rest of the trimmed line, not args[1], so "USER  john smith "
					// gives "john smith".
					this.UserName = line.Trim().Substring(4).Trim();
					Reply("+OK");
					break;
				case "PASS":
					if (this.UserName == null) {
						Reply("-ERR USER first");
						break;
					}
					this.Store = this.Factory.CreateMessageStore(this.UserName);
					this.MarkRead = new BitArray(this.Store.Count);
					this.Delete = new BitArray(this.Store.Count);
					Reply("+OK " + this.Store.Count + " messages");
					break;
				case "QUIT":
					Reply("+OK bye");
					return false;
				default:
					Reply("-ERR unknown command or not logged in");
					break;
				}
				return true;
			}
			// The lock covers the replies too, so another session on the same store waits until
			// this one has answered.
			lock (this.Store.SyncRoot) {
				switch (command) {
				case "STAT": {
					// Deleted messages are left out: sizes 100, 200 and 300 with the second
					// deleted reply "+OK 2 400".
					int count = 0;
					long size = 0;
					for (int i = 0; i < this.Store.Count; i++) {
						if (this.Delete[i])
							continue;
						count++;
						size += this.Store.GetLength(i);
					}
					Reply("+OK " + count + " " + size);
					break;
				}
				case "LIST":
				case "UIDL": {
					bool list = command == "LIST";
					if (args.Length > 1) {
						// Index has already replied -ERR when it returns -1.
						int i = Index(args[1]);
						if (i >= 0)
							Reply("+OK " + (i + 1) + " " + (list ? this.Store.GetLength(i).ToString() : this.Store.GetUidl(i)));
						break;
					}
					Reply("+OK");
					for (int i = 0; i < this.Store.Count; i++)
						if (!this.Delete[i])
							Reply((i + 1) + " " + (list ? this.Store.GetLength(i).ToString() : this.Store.GetUidl(i)));
					Reply(".");
					break;
				}
				case "RETR":
				case "TOP": {
					// Index("") never parses, so a missing number gets the -ERR reply.
					int i = args.Length > 1 ? Index(args[1]) : Index("");
					if (i < 0)
						break;
					// -1 makes WriteMessage send the whole message; TOP must give a count of 0 or
					// more.
					int lines = -1;
					if (command == "TOP" && (args.Length < 3 || !int.TryParse(args[2], out lines) || lines < 0)) {
						Reply("-ERR number of lines expected");
						break;
					}
					MemoryStream message = new MemoryStream();
					this.Store.WriteMessageTo(i, message);
					// The octet count is of the whole message as stored, even for TOP and before
					// dot-stuffing.
					Reply("+OK " + message.Length + " octets");
					WriteMessage(message.ToArray(), lines);
					Reply(".");
					// Only RETR marks a message read; TOP does not.
					if (command == "RETR")
						this.MarkRead[i] = true;
					break;
				}
				case "DELE": {
					int i = args.Length > 1 ? Index(args[1]) : Index("");
					if (i < 0)
						break;
					this.Delete[i] = true;
					Reply("+OK message " + (i + 1) + " deleted");
					break;
				}
				case "NOOP":
					Reply("+OK");
					break;
				case "RSET":
					this.Delete.SetAll(false);
					Reply("+OK");
					break;
				case "QUIT":
					// The only point where deletions and reads reach the store.
					this.Store.Update(this.MarkRead, this.Delete);
					Reply("+OK bye");
					return false;
				default:
					Reply("-ERR unknown command");
					break;
				}
			}
			return true;
		}
		
		/// <summary>
		/// The zero-based index of a message number that exists and is not deleted; -1 after
		/// answering -ERR.
		/// </summary>
		private int Index(string number)
		{
			int n;
			// A deleted message counts as missing: with three messages and the second deleted, "2"
			// and "4" both get -ERR.
			if (!int.TryParse(number, out n) || n < 1 || n > this.Store.Count || this.Delete[n - 1]) {
				Reply("-ERR no such message");
				return -1;
			}
			return n - 1;
		}
		
		/// <summary>
		/// Writes the message dot-stuffed; with bodyLines >= 0 only the headers and that many
		/// lines of the body (TOP).
		/// </summary>
		private void WriteMessage(byte[] message, int bodyLines)
		{
			// ASCII decoding turns any byte above 127 into '?'.
			string text = Encoding.ASCII.GetString(message);
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			int count = lines.Length;
			// A trailing line break leaves an empty last element, dropped so no extra blank line
			// is sent.
			if (count > 0 && lines[count - 1].Length == 0)
				count--;
			bool body = false;
			for (int i = 0; i < count; i++) {
				// The check comes before the blank separator sets body, so that line is always
				// sent; with bodyLines 2 the headers, the blank line and two body lines go out,
				// and with -1 the count never reaches 0.
				if (body && bodyLines-- == 0)
					break;
				if (lines[i].Length == 0)
					body = true;
				// A line starting with "." gets a second "." so the client does not read it as the
				// end marker.
				Reply(lines[i].StartsWith(".") ? "." + lines[i] : lines[i]);
			}
		}
	}
}
