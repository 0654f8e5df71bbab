/*
 * Refreshes channels on up to four background threads that share two DataView queues: channel rows
 * in UpdateReady state and news rows waiting for offline fetching. Each thread first drains the
 * channel queue. The last one to finish then runs automatic mark-read while the others wait on
 * UpdateDone. Next every thread drains the offline queue, and the last one to leave writes the
 * summary logs and deletes old items. Claiming work takes the monitor on this instance before the
 * DataLock writer lock. A Windows Forms timer starts a root-channel update at the configured
 * interval.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using ObvaDex;
using Solveto.Net;
using Solveto.Windows.Forms;


namespace RalneRo.Core {
	/// <summary>
	/// ニュースデータベースを更新するクラス
	/// </summary>
	public class NewsUpdater : IDisposable {
		News News;
		/// <summary>
		/// A slot is refilled only when its thread is null or no longer alive.
		/// </summary>
		Thread[] Threads = new Thread[4];
		/// <summary>
		/// Changed with Interlocked so that a thread can tell it is the last one in its phase.
		/// </summary>
		int UpdatingThreads = 0;
		/// <summary>
		/// Manual-reset: each thread resets it on starting, and the last updating thread sets it
		/// after mark-read, releasing the waiting threads.
		/// </summary>
		ManualResetEvent UpdateDone = new ManualResetEvent(false);
		int OfflineThreads= 0;
		/// <summary>
		/// Added to under lock(this) by the mark-read phase and zeroed once it is logged.
		/// </summary>
		int  AutoMarkReadCount = 0;
		DataView _queue;
		DataView _offlineNewsItemQueue;
		UrlCacheEntries _urlCacheEntries;
		public SafeProgressBar SafeProgressBar;
		System.Windows.Forms.Timer UITimer;

		public NewsUpdater(News news) {
			News = news;
			AppMessage.BeforeSendError += new EventHandler(OnBeforeSendError);
		}

		public void Dispose() {
			AppMessage.BeforeSendError -= new EventHandler(OnBeforeSendError);
			if (UITimer != null) {
				UITimer.Dispose();
				UITimer = null;
			}

			if (_queue != null) {
				_queue.Dispose();
				_queue = null;
			}

			if (_offlineNewsItemQueue != null) {
				_offlineNewsItemQueue.Dispose();
				_offlineNewsItemQueue = null;
			}
		}

		string TraceCategory {
			get {
				string category = "NewsUpdater";
				string tname = Thread.CurrentThread.Name;
				if (tname != null && tname.Length > 0)
					category = category + "[" + tname + "]";
				return category;
			}
		}

		#region 同期スレッド

		/// <summary>
		/// DataLock をロックして呼び出さないこと。
		/// 　非同期処理でデッドロックが発生する
		/// </summary>
		public void UnsafeEnqueue(Channel channel) {
			NewsDataSet.ChannelRow c = channel.ChannelRow;

			// Only a channel with a null or None state is queued, so a channel that is already
			// ready or updating is not queued again.
			if (c.IsUpdateStateNull() || c.UpdateState == (int)Channel.State.None)
				using (News.DataLock.AcquireWriterLock())
					c.UpdateState = (int)Channel.State.UpdateReady;
		}

		/// <summary>
		/// キューのトップを更新中に変更して返す
		/// </summary>
		Channel Dequeue() {
			// Setting the state to Updating under the writer lock drops the row from
			// ChannelQueue's filter, so no other thread can take it, and the monitor serialises
			// claims. Any exception yields null, which ends the caller's loop.
			lock (this)
				try {
					DataView queue = ChannelQueue;
					using (News.DataLock.AcquireWriterLock()) {
						if (queue.Count == 0)
							return null;
						DataRowView view = queue[0];
						NewsDataSet.ChannelRow c = (NewsDataSet.ChannelRow)view.Row;
						c.UpdateState = (int)Channel.State.Updating;
						return Channel.FromChannelRow(c);
					}
				}
				catch (Exception) {
					return null;
				}
		}

		/// <summary>
		/// The total of both queues sets the progress bar's maximum.
		/// </summary>
		int QueueLength {
			get {
				int len = 0;
				if (_queue != null)
					len += _queue.Count;
				if (_offlineNewsItemQueue != null)
					len += _offlineNewsItemQueue.Count;
				return len;
			}
		}

		DataView ChannelQueue {
			get {
				if (_queue == null) {
					_queue = new DataView(News.Channel);
					_queue.RowFilter
						= "ISNULL(UpdateState,0)="
						+ ((int)Channel.State.UpdateReady).ToString();
				}
				return _queue;
			}
		}

		NewsDataSet.NewsRow GetNextOfflineCacheItem() {
			lock (this)
				try {
					DataView queue = OfflineNewsItemQueue;
					using (News.DataLock.AcquireWriterLock()) {
						if (queue.Count == 0)
							return null;
						DataRowView view = queue[0];
						NewsDataSet.NewsRow r = (NewsDataSet.NewsRow)view.Row;
						// The row is unmarked under the same two locks as in Dequeue before it is
						// returned.
						NewsItem.MarkCacheOffline(r, false);
						return (r);
					}
				}
				catch (Exception) {
					return null;
				}
		}
		DataView OfflineNewsItemQueue {
			get {
				if (_offlineNewsItemQueue != null)
					return _offlineNewsItemQueue;

				// Checked again inside the monitor so that concurrent first calls create a single
				// view.
				lock (this) {
					if (_offlineNewsItemQueue != null)
						return _offlineNewsItemQueue;

					DataView queue = new DataView(News.News);
					StringBuilder filter = new StringBuilder();
					// Matches rows whose State is CacheOffline and that lack the CachedOffline
					// flag.
					filter.Append("ISNULL(State,0)=");
					filter.Append((int)NewsItem.States.CacheOffline);
					NewsItem.AppendFilter(filter, NewsItem.Flags.CachedOffline, FilterType.Exclude);
					queue.RowFilter = filter.ToString();

					_offlineNewsItemQueue = queue;
					return queue;
				}
			}
		}
		#endregion

		#region 非同期処理の開始

		/// <summary>
		/// 以下のタイミングで実行
		/// ・アプリの起動時
		/// ・ユーザが手動更新を指示したとき
		/// ・更新チャンネル数 ≦ スレッド数
		/// </summary>
		public void EnsureThreadsRunning() {
			// Resets progress to the current queue length, then restarts each dead slot as a
			// lowest-priority STA background thread named by its index. Live threads are left
			// alone, so repeated calls never exceed four.
			InitializeProgress();
			lock (Threads)
				for (int i=0; i<Threads.Length; i++) {
					Thread t = Threads[i];
					if (!IsThreadRunning(t)) {
						t = new Thread(new ThreadStart(UpdateThreadMain));
						t.ApartmentState = ApartmentState.STA;
						t.IsBackground = true;
						t.Name = "NewsUpdate #" + i;
						t.Priority = ThreadPriority.Lowest;
						Threads[i] = t;
						t.Start();
					}
				}
		}

		int ThreadCount {
			get {
				int ithread = 0;
				lock (Threads) 
					for (int i=0; i<Threads.Length; i++) {
						Thread t = Threads[i];
						if (IsThreadRunning(t))
							ithread++;
					}
				return ithread;
			}
		}

		[Conditional("DEBUG")]
		void DumpThread(int i) {
			Thread t = Threads[i];
		}

		static bool IsThreadRunning(Thread t) {
			return t != null && t.IsAlive;
		}
		#endregion

		/// <summary>
		/// An exception escaping the core is swallowed so the thread ends quietly; ReleaseLock runs
		/// on both paths.
		/// </summary>
		void UpdateThreadMain() {
			try {
				UpdateThreadMainCore();
				News.DataLock.ReleaseLock();
			}
			catch (Exception) {
				News.DataLock.ReleaseLock();
			}
		}

		void UpdateThreadMainCore() {
			Interlocked.Increment(ref UpdatingThreads);
			UpdateDone.Reset();
			try {
				UpdateChannels();
			}
			catch (Exception ex) {
				News.AddError(null, "更新エラー", ex);
			}
			// With four threads, the fourth to finish sees 0 and runs AutoMarkRead while the other
			// three block on UpdateDone until it calls Set.
			bool fIsLast = (Interlocked.Decrement(ref UpdatingThreads) == 0);
			News.DataLock.ReleaseLock();

			Interlocked.Increment(ref OfflineThreads);
			try {
				if (fIsLast)
					AutoMarkRead();
				else
					UpdateDone.WaitOne();
			}
			catch (Exception ex) {
				News.AddError(null, "既読設定エラー", ex);
			}
			if (fIsLast)
				UpdateDone.Set();
			News.DataLock.ReleaseLock();

			try {
				CacheOffline();
			}
			catch (Exception ex) {
				News.AddError(null, "オフライン取得エラー", ex);
			}
			News.DataLock.ReleaseLock();

			bool fIsLastOffline = (Interlocked.Decrement(ref OfflineThreads) == 0);
			// Only the thread that brings OfflineThreads to 0 runs the summary in OnThreadExit.
			OnThreadExit(fIsLastOffline);
		}

		/// <summary>
		/// Runs once per round, in the last thread. It resets the progress bar, logs the mark-read
		/// and offline results and the total item count, then deletes old items; any failure
		/// becomes a logged error.
		/// </summary>
		void OnThreadExit(bool fIsLast) {
			try {
				if (!fIsLast)
					return;
				InitializeProgress();
				AddAutoMarkReadLog();
				AddCacheOfflineLog();
				News.AddLog(null, string.Format("更新を完了しました (総記事数 {0})", News.News.Count));
				News.DeleteOldItems();
			}
			catch (Exception ex) {
				News.AddError(null, "更新の終了処理でエラーが発生しました", ex);
			}
		}

		/// <summary>
		/// Adds every thread that has ever been started to the error report.
		/// </summary>
		void OnBeforeSendError(object sender, EventArgs e) {
			for (int i=0; i< Threads.Length; i++) {
				Thread t = Threads[i];
				if (t != null)
					AppMessage.AddErrorInfo(t, false);
			}
		}

		#region スレッドの処理

		/// <summary>
		/// Loops until Dequeue returns null. Each channel's error is logged and the loop continues,
		/// and the progress bar steps once for every channel, including failed ones.
		/// </summary>
		void UpdateChannels() {
			while (true) {
				Channel c = null;
				try {
					// 次のチャンネル取得
					c = Dequeue();
					if (c == null)
						break;

					// チャンネル取得
					c.UpdateCore();
				}
				catch (Exception) when (c != null && c.ChannelRow.RowState == DataRowState.Detached) {
					// A channel that a list update removed meanwhile is left alone.
				}
				catch (XmlException ex) {
					News.AddError(c, "提供元の情報が正しくありません",ex);
				}
				catch (Exception ex) {
					News.AddError(c, "更新エラー",ex);
				}

				finally {
					// The state is reset even when the update fails, so the channel can be queued
					// again later; a removed channel's row is not written again.
					if (c != null)
						using (News.DataLock.AcquireWriterLock())
							if (c.ChannelRow.RowState != DataRowState.Detached)
								c.ChannelRow.UpdateState = (int)Channel.State.None;
				}
				IncrementProgress();
			}
		}
		#endregion

		#region 自動既読
		void AutoMarkRead() {
			if (!ProductInfo.IsFullFeature)
				return;
			
			// 自動的に既読にする
			int auto = News.RootChannel.AutoMarkRead(News.UserOptions.IsAutoMarkReadExcept);
			lock (this)
				AutoMarkReadCount += auto;
		}

		void AddAutoMarkReadLog() {
			if (!News.RootChannel.Is(Channel.Flags.AutoMarkRead, true))
				return;

			if (!ProductInfo.IsFullFeature) {
				News.AddWarning(null,
					"自動既読設定を実行できませんでした",
					"<p>体験版のご利用期限を過ぎました。ご購入いただくまで、自動既読設定を利用いただけません。</p>\r\n<p>詳細は、[ヘルプ] メニューの [製品登録] をご参照ください。</p>",
					null);
				return;
			}

			// Logged only when the root channel has AutoMarkRead set.
			News.AddLog(null, string.Format("{0} 件の記事を既読に設定しました", AutoMarkReadCount));
			// Each round reports its own count.
			AutoMarkReadCount = 0;
		}
		#endregion

		#region キャッシュページの取得
		void CacheOffline() {
			if (!ProductInfo.IsFullFeature)
				return;

			// Marks items under the root channel for offline fetching, then resets progress to the
			// new queue length.
			News.RootChannel.MarkCacheOffline();
			InitializeProgress();

			UrlCacheEntries cache = UrlCacheEntries;
			while (true) {
				string url = null;
				try {
					// Claimed before the writer lock is taken here, so the monitor always comes
					// first, as in Dequeue.
					NewsDataSet.NewsRow r = GetNextOfflineCacheItem();
					if (r == null)
						break;
					using (News.DataLock.AcquireWriterLock()) {
						// A row without a link is skipped through continue, which also skips
						// IncrementProgress.
						if (r.IslinkNull())
							continue;
						url = r.link;
					}

					// The page is fetched outside DataLock, and the row is marked cached only if
					// Cache returns without throwing.
					cache.Cache(url);
					using (News.DataLock.AcquireWriterLock())
						NewsItem.SetIsCachedOffline(r, true);
				}
				catch (RowNotInTableException) {}	// 読出し中に記事が削除された場合
				catch (Exception ex) {
					// The URL is HTML-encoded before it goes into the error detail markup.
					News.AddError(null,
						"オフライン用のページを取得できませんでした",
						(url != null) ?
							"<div style='font-size: x-small'><a href='" + System.Net.WebUtility.HtmlEncode(url) + "'>" + System.Net.WebUtility.HtmlEncode(url) + "</a></div>"
							: null,
						ex);
				}
				IncrementProgress();
			}
		}

		void AddCacheOfflineLog() {
			UrlCacheEntries cache = _urlCacheEntries;
			// With nothing fetched there is no summary. When IsFullFeature is false, the marks are
			// cleared and an error is added if rows are still queued.
			if (cache == null || cache.Count == 0) {
				if (!ProductInfo.IsFullFeature) {
					// QUEUE は管理できないので、ここで強制的にクリアする
					News.RootChannel.MarkCacheOffline();
					int queueLen = OfflineNewsItemQueue.Count;
					if (queueLen > 0)
						News.AddError(
							null,
							"ご利用期限を過ぎたため、オフライン機能はお使いいただけません",
							"<p>製品版をご購入いただくと、すべての機能をご利用いただけます。</p>\r\n<p>詳細は、[ヘルプ] メニューの [製品登録] をご参照ください。</p>",
							null);
				}
				return;
			}
			StringBuilder message = new StringBuilder("以下のページは取得できませんでした<div style='font-size: x-small'>");
			int numErr = 0;
			// Each entry's key is a URL; an Exception value counts as a failure. For example 10
			// entries with 2 exceptions log an error with the count of 2 and two links.
			foreach (DictionaryEntry v in cache) {
				Exception ex = v.Value as Exception;
				if (ex != null) {
					++numErr;
					message.Append("<a href='");
					message.Append(System.Net.WebUtility.HtmlEncode(Convert.ToString(v.Key)));
					message.Append("'>");
					message.Append(System.Net.WebUtility.HtmlEncode(ex.Message));
					message.Append("</a><br>");
				}
			}
			message.Append("</div>");
			string peerMessage
				= string.Format("{0} 個のファイルをオフライン用に取得しました", cache.Count);
			if (numErr > 0)
				News.AddError(null, peerMessage + string.Format("(うち {0} 個のエラー)", numErr), message.ToString(), null);
			else
				News.AddLog(null, peerMessage);
			// Cleared so the next round starts a fresh set of entries and counts.
			_urlCacheEntries = null;
		}

		UrlCacheEntries UrlCacheEntries {
			get {
				if (_urlCacheEntries != null)
					return _urlCacheEntries;
				// Double-checked under the monitor so that concurrent offline threads share one
				// instance.
				lock (this) {
					if (_urlCacheEntries != null)
						return _urlCacheEntries;
					_urlCacheEntries = new UrlCacheEntries();
					return _urlCacheEntries;
				}
			}
		}
		#endregion

		#region プログレスバーの更新
		void InitializeProgress() {
			// Without a bar, progress calls do nothing.
			if (SafeProgressBar == null)
				return;
			int maxValue = QueueLength;
			SafeProgressBar.SetProgress(0, maxValue);
		}

		void IncrementProgress() {
			if (SafeProgressBar == null)
				return;
			SafeProgressBar.PerformStep();
		}
		#endregion

		#region タイマー

		/// <summary>
		/// アプリケーション全体ではなく、Form の Load から呼ばれる
		/// </summary>
		public void EnableTimer(bool fEnable) {
			// タイマー設定
			TimeSpan interval = News.UserOptions.RefreshInterval;
			// A zero interval or a false fEnable stops any existing timer. The timer is created
			// once and reused, and 30 minutes becomes an Interval of 1,800,000 ms.
			if (fEnable && interval != TimeSpan.Zero) {
				if (UITimer == null) {
					UITimer = new System.Windows.Forms.Timer();
					UITimer.Tick += new EventHandler(OnTimer);
				}
				UITimer.Interval = (int)interval.TotalMilliseconds;
				UITimer.Start();
			}
			else if (UITimer != null)
				UITimer.Stop();
		}

		// スレッド増加してても OK
		void OnTimer(object sender, EventArgs e) {
			// No update starts while the connection is globally offline; only a log entry is
			// written.
			if (Solveto.Net.WebConnection.IsGlobalOffline) {
				News.AddLog(null, "オフラインのため、自動更新をスキップしました");
				return;
			}
			try {
				News.AddLog(null, "自動更新を開始します");
			}
			catch (NullReferenceException) { /* フォームが消えていても OK */}
			// Starts the update whether or not the log entry was written.
			News.RootChannel.BeginUpdate(true);
		}
		#endregion
	}
}
