/*
 * Runs a POP3 listener on a background thread. Setting Enabled to true starts ListenLoop. Each
 * pass of Listen binds a new socket, accepts one connection, runs its session to the end and
 * closes the socket, so clients are served one at a time and the listener is rebuilt between them.
 * Setting Enabled to false closes the listener, then interrupts and aborts the thread; changing
 * Port restarts a running server.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;

namespace Solveto.Web.Mail {
	public class Pop3Server: IDisposable {
		
		public const int DefaultPort = 110;
		
		private int _port = DefaultPort;
		
		public IMessageStoreFactory MessageStoreFactory;
		
		/// <summary>
		/// The address to listen on; null listens on the host name's first address.
		/// </summary>
		public IPAddress ListenAddress;
		
		/// <summary>
		/// Raised on the listen thread when listening fails; the listener then ends.
		/// </summary>
		public event ThreadExceptionEventHandler ListenException;
		
		private Thread _thread;
		
		private Socket Listener;
		
		public Pop3Server() {}
		
		public Pop3Server(IMessageStoreFactory factory) {
			this.MessageStoreFactory = factory;
		}
		
		// IDisposable
		
		public void Dispose()
		{
			this.Enabled = false;
		}
		
		// conditions
		
		public int Port {
			get {
				return this._port;
			}
			set {
				// Skipping an unchanged port avoids stopping and restarting the listener.
				if (this.Port == value)
					return; // no change, must bypass...
				bool running = this.Enabled;
				this.Enabled = false;
				this._port = value;
				this.Enabled = running;
			}
		}
		
		public bool Enabled {
			get {
				return this._thread != null;
			}
			set {
				if (this.Enabled == value) return;
				if (value) { // starting...
					Thread thread = new Thread(new ThreadStart(this.ListenLoop));
					thread.ApartmentState = ApartmentState.STA;
					thread.IsBackground = true;
					thread.Name = "Pop3Server.ListenLoop@" + this.Port;
					thread.Start();
					this._thread = thread;
				}
				else { // stopping...
					// This lock is shared with the finally in Listen, so Listener is not closed
					// and set to null at the same time; closing it ends a blocked Accept.
					lock(this) if (Listener != null) {
						Listener.Close();
					}
					this._thread.Interrupt();
					this._thread.Abort();
					this._thread = null;
				}
			}
		}
		
		[Obsolete("Use Enabled property instead")]
		public bool IsRunning {
			get {
				return this._thread != null;
			}
		}
		
		// control
		
		int ListenBackLog {
			get { return 5; }
		}
		
		string TraceCategory {
			get { return "Pop3Server"; }
		}
		
		[Obsolete("Use Enabled property instead")]
		public void EnsureRunning()
		{
			Enabled = true;
		}
		
		[Obsolete("Use Enabled property instead")]
		public void Start()
		{
			if (Enabled) {
				throw new InvalidOperationException("PO3 server thread already running");
			}
			Enabled = true;
		}
		
		[Obsolete("Use Enabled property instead")]
		public void Stop()
		{
			if (this._thread == null) return;
			this.Enabled = false;
		}
		
		// loops
		
		private void ListenLoop()
		{
			// Interrupted socket errors start Listen again. Any other SocketException raises
			// ListenException and ends the thread, and other exception types are not caught here.
			while(true) {
				try {
					this.Listen();
				}
				catch (SocketException e) {
					if (e.ErrorCode != (int)SocketError.Interrupted) {
						// exception was not caused by socket close: only the listener ends
						if (ListenException != null)
							ListenException(this, new ThreadExceptionEventArgs(e));
						return;
					}
				}
			}
		}
		
		// listen
		
		private void Listen()
		{
			if (MessageStoreFactory == null) {
				throw new ArgumentNullException("MessageStoreFactory");
			}
			
			// Without a ListenAddress, binds only to the first address of the local host name.
			IPAddress address = ListenAddress;
			if (address == null)
				address = Dns.Resolve(Dns.GetHostName()).AddressList[0];
			
			IPEndPoint ep = new IPEndPoint(address, this.Port);
			Listener = new Socket(ep.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			
			try {
				Listener.Bind(ep);
				Listener.Listen(this.ListenBackLog);
				// Accept returns after one session, which sends control back through the finally
				// to ListenLoop for a fresh bind.
				this.Accept(Listener);
			}
			finally {
				lock(this) {
					Listener.Close();
					Listener = null;
				}
			}
		}
		
		private void Accept(Socket listener)
		{
			Socket socket = listener.Accept();
			
			try {
				using (Pop3ServerSession session = new Pop3ServerSession(socket, this.MessageStoreFactory)) {
					session.Run();
				}
			}
			catch (Win32Exception e) {
				// SocketException derives from Win32Exception, so interrupted socket errors during
				// the session are swallowed here, while all others are rethrown to ListenLoop.
				if (e.NativeErrorCode != (int)SocketError.Interrupted) {
					// exception was not caused by socket close
					throw;
				}
			}
			finally {
				// The client socket is closed after the session is disposed, on both normal and
				// failing paths.
				socket.Close();
			}
		}
		
	}
	
}
