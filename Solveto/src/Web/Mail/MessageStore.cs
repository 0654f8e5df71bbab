/*
 * Base for message stores. Subclasses supply the count, the message bytes and the update step,
 * while length and UIDL are derived here by writing a message into memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Solveto.Web.Mail {
	
	public abstract class MessageStore: IMessageStore {
		
		// Private Fields
		
		private MD5 hash;
		
		 // Public Properties
		
		public abstract int Count { get; }
		
		public virtual object SyncRoot {
			get {
				return this;
			}
		}
		
		// Public Methods
		
		public virtual long GetLength(int imsg)
		{
			// The length is the number of bytes WriteMessageTo produces for the message.
			MemoryStream buf = new MemoryStream();
			try {
				this.WriteMessageTo(imsg, buf);
				return buf.Length;
			}
			finally {
				buf.Close();
			}
		}
		
		public virtual string GetUidl(int imsg)
		{
			MemoryStream buf = new MemoryStream();
			try {
				this.WriteMessageTo(imsg, buf);
				
				if (this.hash == null) {
					this.hash = MD5.Create();
				}
				
				byte[] value = buf.ToArray();
				// The UIDL is the Base64 form of the MD5 of the message bytes, always 24
				// characters, so identical messages get the same UIDL; the hash object is created
				// once and reused.
				byte[] hashValue = this.hash.ComputeHash(value);
				
				return Convert.ToBase64String(hashValue);
			}
			finally {
				buf.Close();
			}
		}
		
		public abstract void WriteMessageTo(int imsg, Stream stm);
		
		public abstract void Update(System.Collections.BitArray markReadMsgs, System.Collections.BitArray deleteMsgs);
	}
	
}
