/*
 * Wraps the news item table in a DataView whose RowFilter is assembled from a read-state choice, a
 * last-update flag clause, a date window, a set of channel ids and an extra expression. Its Sort
 * is toggled by column clicks. Callers set ChannelIds and FilterAnd, or pass a Channel that sets
 * them through channel.ApplyFilter, and then call ApplyFilter. ApplyFilter rebuilds the filter
 * string and raises FilterChanged only when the string differs. SelectRow builds a second form of
 * the same filter without an IN clause and runs it through Table.Select; that form stays cached
 * until the next applied change. Reads of the shared table take the reader lock on News.DataLock,
 * while enumeration retries instead of locking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace RalneRo.Core {
	using NewsItemRow = NewsDataSet.NewsRow;
	using NewsItemTable = NewsDataSet.NewsDataTable;

	/// <summary>
	/// 記事一覧を表示するクラス
	/// </summary>
	public class NewsItemView : DataView, IEnumerable, ICloneable{
		public bool IsRecursiveViewDisabled = false;	// 現在のチャンネルのみ
		public bool IsFilterDisabled = false;			// 絞込みしない
		
		// 以下の DataView.RowFilter で表わされるプロパティのうち、
		// チャンネルに由来するものを内部で記憶しておく
		int[] _ChannelIds = new int[0];
		/// <summary>
		/// These two fields hold the channel-derived parts of the filter. ResetChannelAndExpression
		/// clears both and Clone copies both.
		/// </summary>
		string _FilterAnd = null;

		// StatusBar に表示する絞込条件
		ItemViewStateValues _ItemViewState = ItemViewStateValues.All;
		public ItemViewStateValues ItemViewState { get {return _ItemViewState; } set {_ItemViewState = value;}}

		TimeSpan _FilterTimeSpan = TimeSpan.Zero;
		/// <summary>
		/// TimeSpan.Zero turns the date window off in GetRowFilter. The setter raises no event, so
		/// a change only takes effect at the next ApplyFilter.
		/// </summary>
		public TimeSpan FilterTimeSpan {get {return _FilterTimeSpan;} set{ if (FilterTimeSpan == value) return; _FilterTimeSpan = value;}}

		public FilterType FilterLastUpdate = FilterType.NoFilter;

		/// <summary>
		/// Cached filter for SelectRow. ApplyFilter sets it to null whenever RowFilter actually
		/// changes, so the next SelectRow rebuilds it.
		/// </summary>
		string RowFilterNoInClause;
		
		/// <summary>
		/// ソート条件が変更された時に発生します。
		/// </summary>
		public event EventHandler SortChanged;

		public event EventHandler FilterChanged;
		public event EventHandler FilterOrSortChanged;

		public NewsItemView(NewsItemTable table) : base(table) {}

		public NewsItemView(News news) : this(news.News) {}

		/// <summary>
		/// 新しく追加した項目だけを表示する必要がある時は、このプロパティが
		/// true になり、先頭にフォーカスする
		/// </summary>
		/// <remarks>"(none)" の時は true を返さない</remarks>
		public bool IsNewData {
			// Returns false when the view targets only the error channel. It also returns false as
			// soon as any row in the whole table, not only in the view, has another channel. It is
			// true only when every row belongs to the error channel, which includes an empty
			// table.
			get {
				int errChannelId = News.ErrorChannel.Id;
				if (ChannelIds.Length == 1 && ChannelIds[0] == errChannelId)
					return false;

				// (none) 以外の項目があるか調べる
				using (News.DataLock.AcquireReaderLock())
					foreach (NewsItemRow r in News.News.Rows)
						if (r.ChannelId != errChannelId)
							return false;
				return true;
			}
		}

		public News News { get { return (News)Table.DataSet; } }

		// パフォーマンス低下を防ぐため、ノーロックで NewsItemView を列挙するので、
		// IndexOutOfRangeException が発生したら再試行する
		public new IEnumerator GetEnumerator() {
			// Loops until base.GetEnumerator returns without IndexOutOfRangeException, and each
			// retry starts a fresh enumerator.
			while (true)
				try {
					return base.GetEnumerator();
				}
				catch (IndexOutOfRangeException) {}
		}

		#region 絞込条件の設定

		/// <summary>
		/// 異なるチャンネルで同じフィルタ処理を繰り返すため、
		/// 作成した各ビューはキャッシュしておくのが望ましい
		/// </summary>
		/// <returns>新しい NewsItemView</returns>
		public object Clone() {
			// The clone views the same table but gets its own copy of the id array; the channel,
			// strings and sort are copied by reference or value.
			NewsItemView v = new NewsItemView((NewsItemTable)Table);
			v.IsRecursiveViewDisabled = this.IsRecursiveViewDisabled;
			v.IsFilterDisabled = this.IsFilterDisabled;

			v._ChannelIds = (int[])this._ChannelIds.Clone();
			v._FilterAnd = this._FilterAnd;

			v._ItemViewState = this._ItemViewState;
			v._FilterTimeSpan = this._FilterTimeSpan;
			v.FilterLastUpdate = this.FilterLastUpdate;
			v.CurrentChannel = this.CurrentChannel;

			// RowFilter is assigned directly instead of through ApplyFilter, so the clone raises
			// no FilterChanged and its RowFilterNoInClause stays null until its first SelectRow.
			v.RowFilter = RowFilter;
			v.Sort = base.Sort;
			return v;
		}
		
		public int[] ChannelIds { 
			get {return _ChannelIds;}
			// A null or empty value is ignored while the list is already empty; otherwise null is
			// stored as an empty array, so this setter never leaves the property null.
			set {
				if (value == null || value.Length == 0) {
					if (_ChannelIds.Length == 0)
						return;
					_ChannelIds = (value != null) ? value : new int[0];
				} else
					_ChannelIds = value;
			}
		}

		/// <summary>
		/// True for exactly one id; an empty array names no single channel.
		/// </summary>
		public bool IsSingleChannel { get {return (ChannelIds != null && ChannelIds.Length == 1);}
		}

		/// <summary>
		/// 対象が単一のチャンネルの場合に、そのチャンネルを返す
		/// </summary>
		public Channel GetChannelIfSingle() {
			return !IsSingleChannel ?
				null : News.FindChannel(ChannelIds[0]);
		}

		public string FilterAnd {
			get {return _FilterAnd;}
			set {
				if (_FilterAnd == value)
					return;
				_FilterAnd = value;
			}
		}

		public void AppendFilter(NewsItem.Flags flags, FilterType type) {
			// Builds on the current FilterAnd text and stores null when the result is empty, so
			// GetRowFilter adds no empty parentheses.
			StringBuilder s = new StringBuilder(FilterAnd);
			NewsItem.AppendFilter(s, flags, type);
			FilterAnd = s.Length > 0 ? s.ToString() : null;
		}

		public void ResetChannelAndExpression() {
			// Writes the fields directly, bypassing the setters, and leaves RowFilter as it is
			// until the next ApplyFilter().
			_ChannelIds = new int[0];
			_FilterAnd = null;
		}

		#endregion

		#region イベントハンドラ

		/// <summary>
		/// A URI channel missing from ChannelIds is ignored, while a non-URI channel is always
		/// processed. Each ApplyFilter returns true only when it has already raised FilterChanged.
		/// So every path past the first check raises it exactly once: a detached channel falls back
		/// to no channel, otherwise the current channel is reapplied, and this line covers whatever
		/// is left.
		/// </summary>
		public void OnChannelChanged(Channel channel) {
			// チャンネルに対応しない NewsItemView は処理しない
			if (channel.IsUri && Array.IndexOf(ChannelIds, channel.Id) < 0)
				return;

			// A current channel whose row is gone is dropped, not filtered on.
			if (CurrentChannel != null && CurrentChannel.ChannelRow.RowState == DataRowState.Detached && ApplyFilter(null))
				return;

			// ApplyFilter(channel) でイベントが発火しなかったら、ここで発火させる
			if (CurrentChannel != null && ApplyFilter(CurrentChannel))
				return;

			OnFilterChanged();
		}

		void OnFilterChanged() {
			if (FilterChanged != null)
				FilterChanged(this, EventArgs.Empty);
			if (FilterOrSortChanged != null)
				FilterOrSortChanged(this, EventArgs.Empty);
		}

		void OnSortChanged() {
			if (SortChanged != null)
				SortChanged(this, EventArgs.Empty);
			if (FilterOrSortChanged != null)
				FilterOrSortChanged(this, EventArgs.Empty);
		}

		#endregion

		#region 絞込の処理
		/// <summary>
		/// Channel last passed to ApplyFilter(Channel), or null; errors are reported against it.
		/// </summary>
		Channel CurrentChannel;
		/// <summary>
		/// 新しい絞込条件を設定するには、このメソッドを呼出す前に、
		/// ChannelIds プロパティと FilterAnd プロパティを設定しておく
		/// </summary>
		public bool ApplyFilter(Channel channel) {
			// Stored first so that errors inside ApplyFilter() are attributed to this channel; a
			// null channel clears ids and FilterAnd instead.
			CurrentChannel = channel;
			if (channel != null)
				channel.ApplyFilter(this);
			else
				ResetChannelAndExpression();
			return ApplyFilter();
		}

		public bool ApplyFilter() {
			string filter = GetRowFilter(false);
			// An unchanged string raises nothing, returns false and keeps RowFilterNoInClause
			// cached.
			if (filter == RowFilter)
				return false;
			using (News.DataLock.AcquireReaderLock())
				try {
					// Setting RowFilter re-evaluates the table, hence the reader lock. An
					// expression that fails is logged and replaced by "false", which shows no
					// rows.
					RowFilter = filter;
				}
				catch (Exception ex) {
					News.AddError(CurrentChannel, "絞り込み計算が複雑すぎます。", ex);
					RowFilter = "false";
				}
			RowFilterNoInClause = null;

			OnFilterChanged();
			return true;
		}

		string GetRowFilter(bool noInClause) {
			StringBuilder filter = new StringBuilder();
			// Flags%2 tests bit 0 and Flags%4 tests bits 0 and 1. For example Flags=2 gives 2%4=2,
			// which passes Later (>1), UnreadOrLater (<>1) and Unread ((2%2)=0) but fails
			// UnreadAndNotLater and ReadAndNotLater.
			if (ItemViewState != ItemViewStateValues.All) {
				if (filter.Length > 0)
					filter.Append(" AND ");
				switch (ItemViewState) {
					case ItemViewStateValues.None:
						filter.Append("false");
						break;
					case ItemViewStateValues.Unread:
						filter.Append("(Flags%2)=0");
						break;
					case ItemViewStateValues.UnreadAndNotLater:
						filter.Append("(Flags%4)=0");
						break;
					case ItemViewStateValues.UnreadOrLater:
						filter.Append("(Flags%4)<>1");
						break;
					case ItemViewStateValues.Later:
						filter.Append("(Flags%4)>1");
						break;
					case ItemViewStateValues.ReadAndNotLater:
						filter.Append("(Flags%4)=1");
						break;
					default:
						throw new NotSupportedException("ItemViewState=" + ItemViewState.ToString());
				}
			}

			// NewsItem.AppendFilter appends the LastUpdate flag clause chosen by FilterLastUpdate
			// to the same builder.
			NewsItem.AppendFilter(filter, NewsItem.Flags.LastUpdate, FilterLastUpdate);

			if (FilterTimeSpan != TimeSpan.Zero) {
				if (filter.Length > 0)
					filter.Append(" AND ");
				filter.Append("date>=#");
				// The threshold is taken from the local clock when the string is built, converted
				// with News.FromLocalTime and written as an invariant-culture literal between #
				// marks.
				DateTime threshold = DateTime.Now - FilterTimeSpan;
				filter.Append(News.FromLocalTime(threshold).ToString(System.Globalization.CultureInfo.InvariantCulture));
				filter.Append('#');
			}

			// SelectRow requests the form without an IN clause; RowFilter uses the other form.
			AppendChannelId(filter, noInClause);

			string add = FilterAnd;
			// FilterAnd is parenthesised so that an OR inside it cannot bind to the preceding AND
			// clauses.
			if (add != null && add.Length > 0) {
				if (filter.Length > 0)
					filter.Append(" AND (");
				else
					filter.Append('(');
				filter.Append(add);
				filter.Append(')');
			}
			return filter.ToString();
		}

		void AppendChannelId(StringBuilder filter, bool noInClause) {
			Channel.AppendChannelId(filter, ChannelIds, noInClause);
		}
		#endregion

		#region ソートの処理
		public void OnSortClicked(string columnName) {
			// Clicking the current column reverses it. With Sort "title", clicking "title" gives
			// "title DESC", and clicking it again gives "title". The date column starts
			// descending: from "title", clicking "date" gives "date DESC", and clicking "date"
			// again gives "date".
			string oldSortColumn = Sort;

			if ( oldSortColumn == columnName ||
				(columnName=="date" && oldSortColumn!="date DESC") )
					columnName = columnName + " DESC";
			Sort = columnName;
			OnSortChanged();
		}

		public string SortColumnName {
			get {
				// Strips a trailing " DESC", so "date DESC" gives "date".
				string s = Sort;
				if (SortDescending)
					s = s.Substring(0, s.Length - " DESC".Length);
				return s;
			}
		}

		public bool SortDescending {
			get {return Sort.EndsWith(" DESC");}
			set {
				// SortChanged is raised only when the direction really changes.
				if (SortDescending == value)
					return;
				if (value)
					Sort = Sort + " DESC";
				else
					Sort = SortColumnName;
				OnSortChanged();
			}
		}
		#endregion

		#region リストに表示する元データの抽出

		/// <summary>
		/// These are not bit flags. GetRowFilter and GetNextNewsItem handle each value and throw
		/// NotSupportedException for any other.
		/// </summary>
		public enum ItemViewStateValues {
			All = 0,
			UnreadOrLater = 2,
			Later = 1,
			Unread = 3,
			None = 0x1000,
			ReadAndNotLater = 0x1001,
			UnreadAndNotLater = 0x1002,
		}

		public DataRow[] SelectRow() {
			// Selects from the underlying table, not through the view, using the cached filter and
			// the view's Sort. A failing select is logged and yields an empty array.
			string filter = RowFilterNoInClause;
			if (filter == null) {
				filter = GetRowFilter(true);
				RowFilterNoInClause = filter;
			}

			using (News.DataLock.AcquireReaderLock())
				try {
					return Table.Select(filter, Sort);
				}
				catch (Exception ex) {
					News.AddError(CurrentChannel, "記事の絞り込み計算が複雑すぎます。", ex);
					return new DataRow[0];
				}
		}

		public NewsItemRow[] SelectNewsRow() {
			// The reader lock is held around SelectRow, which takes it again inside, and around
			// NewsItem.GetRow.
			using (News.DataLock.AcquireReaderLock())
				return NewsItem.GetRow(SelectRow());
		}
		#endregion

		/// <summary>
		/// ビューの中で original の次の項目を返す
		/// </summary>
		public NewsItemRow GetNextNewsItem(NewsItemRow original) {
			if (original == null)
				throw new ArgumentNullException("original");

			// In unread-based states a read original has bit 0 cleared so it stays in the view
			// while its successor is found. The finally block restores the saved Flags even if
			// enumeration throws. The result is null when original is last in the view or not in
			// it.
			int saveFlags = original.Flags;
			switch (ItemViewState) {
				case ItemViewStateValues.All:
				case ItemViewStateValues.Later:
				case ItemViewStateValues.ReadAndNotLater:
				case ItemViewStateValues.None:
					break;
				case ItemViewStateValues.UnreadOrLater:
				case ItemViewStateValues.Unread:
				case NewsItemView.ItemViewStateValues.UnreadAndNotLater:
					// 一覧から消えないよう一時的に未読にする
					if (NewsItem.IsUnread(original))
						break;
					original.Flags = saveFlags & ~1;
					break;

				default: throw new NotSupportedException("ItemViewStateValues." + ItemViewState);
			}
			try {
				bool isMatch = false;
				foreach (DataRowView v in this) {
					NewsItemRow curr = (NewsItemRow)v.Row;
					if (isMatch)
						return curr;
					isMatch = (curr == original);
				}
			}
			finally {
				if (original.Flags != saveFlags)
					original.Flags = saveFlags;
			}
			return null;
		}

		/// <summary>
		/// ビュー内の記事をオフライン用に取得する記事としてマーク
		/// CachedOffline は「オフライン用に取得」を意味する
		/// </summary>
		public void MarkCacheOffline() {
			// The writer lock covers the whole enumeration, not each row.
			using (News.DataLock.AcquireWriterLock()) {
				foreach (DataRowView view in this) {
					NewsItemRow r = (NewsItemRow)view.Row;
					NewsItem.MarkCacheOffline(r, true);
				}
			}
		}
	
		/// <summary>
		/// 「N 件 未読 M 件」形式の件数表示を返す。
		/// </summary>
		public string CountText {
			get {
				StringBuilder text = new StringBuilder();
				// The zero timeout means no waiting: when the reader lock is not held afterwards,
				// the text is empty.
				using (News.DataLock.AcquireReaderLock(0)) {
					if (!News.DataLock.IsReaderLockHeld)
						// This occurs if the deletion process is running.
						return ("");
					try {
						text.AppendFormat("{0} 件", Count);
						// The unread figure is added only in the All state, as in 12 items with 3
						// unread.
						if (ItemViewState == ItemViewStateValues.All)
							text.AppendFormat(" 未読 {0} 件", UnreadCount);
						return text.ToString();
					}
					catch (IndexOutOfRangeException) {
						return ("");	// 片付く寸前
					}
				}
			}
		}

		int UnreadCount {
			get {
				// Counts through a temporary view whose filter ANDs the unread test with the
				// current RowFilter; with RowFilter "(Flags%4)>1" it becomes "(Flags%2)=0 AND
				// ((Flags%4)>1)".
				using (DataView view = new DataView(Table)) {
					StringBuilder filter
					= new StringBuilder("(Flags%2)=0");
					if (RowFilter != null && RowFilter.Length > 0) {
						filter.Append(" AND (");
						filter.Append(RowFilter);
						filter.Append(")");
					}
					view.RowFilter = filter.ToString();
					return view.Count;
				}
			}
		}
	}
}
