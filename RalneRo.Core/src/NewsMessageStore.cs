/*
 * Serves the news items selected for mail as a MessageStore. The constructor snapshots the rows
 * through a NewsItemView filtered by the user's mail view state, then holds a DataLock reader lock
 * until Dispose. WriteMessageTo renders one row by index as an RFC 822 message, and Update writes
 * the client's read and delete marks back to the same rows.
 */
using System;
using System.Collections;
using System.IO;
using System.Web.Mail;
using Solveto.Web.Mail;

namespace RalneRo.Core {
	public class NewsMessageStore : MessageStore, IDisposable {
		News News;
		NewsDataSet.NewsRow[] Rows;
		IDisposable LockState = null;

		#region コンストラクタ・デストラクタ・プロパティ
		public NewsMessageStore (News news) {
			if (news == null)
				throw new ArgumentNullException("News");
			News = news;
			using (NewsItemView view = new NewsItemView(News)) {
				view.ItemViewState = News.UserOptions.MailItemViewState;
				view.ApplyFilter();
				// Rows is a fixed snapshot in the view's Sort order; message indexes count into
				// it.
				Rows = view.SelectNewsRow();
			}
			// Acquired after the view is disposed and released once by Dispose; later Dispose
			// calls do nothing.
			LockState = News.DataLock.AcquireReaderLock();
		}

		public void Dispose() {
			if (LockState != null) {
				LockState.Dispose();
				LockState = null;
			}
		}

		string _userName = null;
		public string UserName {
			get {return _userName;}
			set {
				_userName = value;
				// A null or empty name leaves To null; a name is stored wrapped in double quotes.
				QuotedUserName = value != null && value.Length > 0 ?
					"\"" + value + "\"" : null;
			}
		}
		string QuotedUserName;
		#endregion

		#region MessageStore の仮想メソッドのオーバーライド
		public override int Count {
			get { return Rows.Length; }
		}

		/// <summary>
		/// message/rfc822 形式 ("\r\n" 区切り) でメッセージを書き込む
		/// </summary>
		public override void WriteMessageTo(int imsg, Stream stm) {
			NewsDataSet.NewsRow n = Rows[imsg];
			MailMessage m = NewsItem.CreateMailMessage(n);
			m.To = QuotedUserName;
			Rfc822MessageWriter.Write(stm, m, News.ToUniversalTime(n.date));
		}
		
		/// <summary>
		/// 反映処理
		/// </summary>
		/// <param name="markReadMsgs">ビットセットが立っていたら既読</param>
		/// <param name="deleteMsgs">ビットセットが立っていたら削除</param>
		public override void Update(BitArray markReadMsgs, BitArray deleteMsgs) {
			// Depending on the options, a retrieved or deleted message is marked read, and a
			// deleted one has its later mark cleared.
			bool fIsDelete = News.UserOptions.IsMailLater;
			// The loop runs over deleteMsgs.Length entries. Read-only marks count only under
			// IsMailUnread. A deleted message is marked read under the same option and loses its
			// later mark under IsMailLater.
			bool fIsUnread = News.UserOptions.IsMailUnread;
			for (int i = 0; i < deleteMsgs.Length; i++)
				if (markReadMsgs[i] && !deleteMsgs[i] && fIsUnread)
					NewsItem.MarkRead(Rows[i], true);
				else if (deleteMsgs[i]) {
					NewsDataSet.NewsRow r = Rows[i];
					if (fIsUnread)
						NewsItem.MarkRead(r, true);
					if (fIsDelete)
						NewsItem.MarkLater(r, false);
				}
		}
		#endregion
	}
}
