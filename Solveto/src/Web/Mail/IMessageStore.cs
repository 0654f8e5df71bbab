using System;
using System.Collections;
using System.IO;

namespace Solveto.Web.Mail
{
	/// <summary>
	/// The messages of one mailbox, as a POP3 session serves them.
	/// </summary>
	public interface IMessageStore
	{
		int Count { get; }
		object SyncRoot { get; }
		long GetLength(int imsg);
		string GetUidl(int imsg);
		void WriteMessageTo(int imsg, Stream stm);
		/// <summary>
		/// Applies a session's end: the messages retrieved (markReadMsgs) and deleted
		/// (deleteMsgs).
		/// </summary>
		void Update(BitArray markReadMsgs, BitArray deleteMsgs);
	}

	/// <summary>
	/// Hands a POP3 session the store of the user who logged in.
	/// </summary>
	public interface IMessageStoreFactory
	{
		IMessageStore CreateMessageStore(string userName);
	}
}
