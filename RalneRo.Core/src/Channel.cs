 //***************************************************************************************************
 // ニュース全般を保持して管理する RalneRo.Core.Channel クラスのソースファイル
 //***************************************************************************************************

namespace RalneRo.Core
{
	using System;
	using System.Data;
	using System.Net;
	using System.Threading;
	using System.Web;
	using System.Windows.Forms;
	using System.Xml;
	using System.Text;
	using System.Collections;
	using System.Diagnostics;
	using System.IO;
	using Solveto.Net;
	using Solveto.Xml;

	//================================================================================================
	//■RalneRo.Core.Channel クラスの定義
	/// <summary>
	/// RalneRo のニュース/フォルダー/フィルターを管理します。
	/// このクラスのインスタンスを作成する方法はなく、
	/// <see cref="FromChannelRow" />メソッドによって生成された
	/// 静的なインスタンスを取得します。
	/// </summary>
	/// <remarks>
	/// 複数の RalneRo.Core.Channel が一つの NewsDataSet.ChannelRow と一対一に対応します。
	/// つまり、
	/// <code lang="cs">
	///     Channel ch1 = Channel.FromChannelRow(row);
	///     Channel ch2 = Channel.FromChannelRow(row);
	///     ch1 == ch2; // true
	/// </code>
	/// のような関係になります。
	/// <para>
	/// データを保持しているのは NewsDataSet.ChannelRow であり、
	/// このクラスでは Row に対応したメソッドをプロパティとして提供しています。
	/// なお、表示中の一覧からデータ削除した場合は Crash するため
	/// 通例は Row が削除されているかチェックしてから使わなければなりません。
	/// </para>
	/// </remarks>
	//================================================================================================
	public class Channel
	{
		/// <summary>
		/// OPML ファイル内の RSSNews 独自要素で使われる名前空間
		/// </summary>
		const string RalneRoChannelNamespace = "http://feeds.example/RalneRo/Channel/1.0/";

		/// <summary>
		/// OPML ファイル内の RSSNews 独自要素で使われるプレフィクス
		/// </summary>
		const string RalneRoChannelPrefix    = "ng";

		//============================================================================================
		///<summary>
		/// このチャンネルに対応したデータテーブルの行を取得できます。
		///</summary>
		//============================================================================================
		public readonly NewsDataSet.ChannelRow ChannelRow;

		//============================================================================================
		///<summary>
		/// Channel オブジェクトをデータベースに保存するときに使われる DataRow の拡張プロパティ
		///</summary>
		///<remarks>
		/// <para>
		/// RSSNews は一つのデータベースをメモリーに読み出して
		/// そのデータを編集する方式を採っているため
		/// テーブルの内容からオブジェクトを復元することが必要になります。
		/// ここで指定された列表題は拡張プロパティであり、
		/// 主キー列(関連する全てのテーブルで共有されている場合は不要)を追加して列にする方法を取ります。
		/// 読み出したデータから <see cref="FromChannelRow(NewsDataSet.ChannelRow)" /> メソッドで静的インスタンスを取得できるので、
		/// 特定のオブジェクトを共有したい場合はこの属性を指定します。
		/// </para>
		/// <para>
		/// しかしながら、RSSNews のバージョン 1.0 では Channel のような使い方を実現できないので
		/// バージョン 1.1 で削除する予定です。
		/// </para>
		///</remarks>
		//============================================================================================
		public const string ChannelAttributeName = "RalneRoChannelId";

		//============================================================================================
		/// <exclude/>
		/// ■配列データ・定数の作成
		/// <summary>
		/// 新しいチャンネルを作成するときにコピー対象となる列
		/// </summary>
		//============================================================================================
		static string[] ColumnsToCopy = new string[] {
			"ChannelType", "Flags",  "Url",
		};

		//============================================================================================
		/// <summary>
		/// 静的インスタンスを取得する
		/// </summary>
		/// <remarks>
		/// 指定された行で <see cref="RalneRo.Core.NewsDataSet"/> を初期化します。
		/// </remarks>
		/// <param name="row">NewsDataSet.ChannelDataTable に所属する行のインスタンス</param>
		/// <returns>複数回の呼出でも一意性が保証された RalneRo.Core.Channel のインスタンス</returns>
		//============================================================================================
		public static Channel FromChannelRow(NewsDataSet.ChannelRow row)
		{
			// A null row yields null instead of an exception. GetParent and FromChannelRows can
			// therefore pass a missing row straight through, and callers get null back.
			if (row == null) {
				return null;
			}

			// The row's table must belong to a News data set, or the cast to News fails. The
			// Channel instance is cached in a column of the row itself, ChannelObjectColumn. That
			// cache is what makes repeated calls for one row return the same object.
			DataTable table = row.Table;
			News news = (News)table.DataSet;
			DataColumn dc = news.ChannelObjectColumn;

			// This is a double check. The check without a lock skips the writer lock once an
			// instance is cached. The second check inside the lock is needed because another
			// thread may store an instance between the two checks. Without it, one row could end
			// up with two Channel objects, and reference equality between them would no longer
			// hold.
			if (row.IsNull(dc)) {
				using (news.DataLock.AcquireWriterLock()) {
					if (row.IsNull(dc)) {
						// The cache column must hold objects, not text. If the column were of type
						// string, the stored Channel would become its string form, and the cast on
						// the final return would fail.
						Debug.Assert(dc.DataType != typeof(string));
						Channel ch1 = new Channel(row);
						// ch1 は ChannelRow とリンクされていない
						row[dc] = ch1;
						// The caller gets the same instance that was just written into the row, so
						// every later call on this row returns it through the cast below.
						return ch1; // リンクされた ch1
					}
				}
			}

			// From here on the cached object is returned. A non-null value of any other type in
			// that column would make this cast throw InvalidCastException.
			return (Channel)row[dc];
		}

		//============================================================================================
		/// <summary>
		/// 静的インスタンスを取得する
		/// </summary>
		/// <param name="rows">NewsDataSet.ChannelDataTable に所属する行のインスタンス</param>
		/// <returns>複数回の呼出でも一意性が保証された RalneRo.Core.Channel のインスタンスの配列</returns>
		//============================================================================================
		public static Channel[]	FromChannelRows(DataRow[] rows)
		{
			// The result has the same length and order as the input. Each element is cast to
			// ChannelRow, so a row from another table throws InvalidCastException. A null element
			// becomes a null entry, and an empty input gives an empty array.
			Channel[] ary = new Channel[rows.Length];
			for (int i = 0; i < rows.Length; i++) {
				ary[i] = FromChannelRow((NewsDataSet.ChannelRow)rows[i]);
			}
			return ary;
		}

		//============================================================================================
		/// <summary>
		/// コンストラクタ
		/// </summary>
		//============================================================================================
		private Channel(NewsDataSet.ChannelRow row)
		{
			if (row == null) {
				throw new ArgumentNullException("ChannelRow");
			}

			// The row is stored before the News check because the News property reads the data set
			// through ChannelRow.Table.
			this.ChannelRow = row;

			// News casts Table.DataSet. A table that is in no data set gives null here, so this
			// rejects a row whose table is not inside a News repository.
			if (News == null) {
				throw new ArgumentNullException("News");
			}
		}

		//============================================================================================
		/// <summary>
		/// 列が所属しているテーブルを返します
		/// </summary>
		//============================================================================================
		private NewsDataSet.ChannelDataTable Table
		{
			[System.Diagnostics.DebuggerStepThrough]
			get { return (NewsDataSet.ChannelDataTable)ChannelRow.Table; }
		}

		//============================================================================================
		/// <summary>
		/// 列が所属しているニュースリポジトリを返します
		/// </summary>
		//============================================================================================
		public News News
		{
			[System.Diagnostics.DebuggerStepThrough]
			get { return (News)Table.DataSet; }
		}

		//============================================================================================
		/// <summary>
		/// チャンネル情報が更新されたときに開始するイベントハンドラです
		/// </summary>
		//============================================================================================
		void OnChannelChanged()
		{
			// Channel change notifications go to the owning News along with this channel. Rename,
			// subscription, move, copy, import and feed title changes all pass through here or
			// call News.OnChannelChanged directly.
			News news = News;
			news.OnChannelChanged(this);
		}

		//============================================================================================
		/// <summary>
		/// ニュースを含む部分が更新されたときに開始するイベントハンドラです
		/// </summary>
		//============================================================================================
		void OnNewsItemChanged()
		{
			News.OnNewsItemChanged();
		}

		//============================================================================================
		/// <summary>
		/// ニュースの行を作成します
		/// </summary>
		//============================================================================================
		private NewsDataSet.NewsRow NewNewsRow()
		{
			// News builds the row for this channel. ReadRss adds such a row to the table through
			// AddNewsRow only when no duplicate is found, so a row from here stays out of the
			// table until then.
			return News.NewNewsRow(this);
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルの型
		/// </summary>
		//============================================================================================
		public ChannelType ChannelType {
			// The type is stored as a byte. Any byte value casts back to the enum, even one that
			// matches no named member.
			get { return (ChannelType)ChannelRow.ChannelType; }
			set { ChannelRow.ChannelType = (byte)value; }
		}

		//============================================================================================
		/// <summary>
		/// Channel.ChannelType の文字列表現を取得する
		/// </summary>
		//============================================================================================
		public string ChannelTypeName {
			get { return GetChannelTypeName(ChannelType); }
		}

		//============================================================================================
		/// <summary>
		/// Channel.ChannelType の文字列表現を取得する
		/// </summary>
		//============================================================================================
		public static string GetChannelTypeName(ChannelType type)
		{
			// Error shares the folder label, and Uri and Subscribe share the news label. Any other
			// value throws NotSupportedException, so ChannelTypeName also throws for such a row.
			switch (type) {
			case ChannelType.Folder:
			case ChannelType.Error:
				return "フォルダ";
			case ChannelType.Uri:
			case ChannelType.Subscribe:
				return "ニュース";
			case ChannelType.Filter:
				return "キーワード フィルタ";
			default:
				throw new NotSupportedException("Unknown ChannelType." + type.ToString());
			}
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルがフォルダの場合、真を返します
		/// </summary>
		//============================================================================================
		public bool IsFolder {
			// Only Folder counts. An Error channel is not a folder here, even though it shows the
			// folder label.
			get { return ChannelType == ChannelType.Folder; }
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルが URI の場合、真を返します
		/// </summary>
		//============================================================================================
		public bool IsUri {
			// Both Uri (not subscribed) and Subscribe count as URI channels. The setter of
			// IsSubscribed and the CanAdd rules rely on this.
			get { return IsSubscribed || ChannelType == ChannelType.Uri; }
		}

		//============================================================================================
		/// <summary>
		/// 指定したチャンネルが URI の場合、真を返します
		/// </summary>
		//============================================================================================
		public static bool GetIsUri(NewsDataSet.ChannelRow row)
		{
			return GetIsSubscribed(row) || row.ChannelType == (int)ChannelType.Uri;
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルが RSS/RDF なら真、そうでなければ偽
		/// </summary>
		//============================================================================================
		public bool IsSubscribed {
			get { return GetIsSubscribed(ChannelRow); }
			// The setter only toggles between Uri and Subscribe. Any other type throws
			// NotSupportedException. When the requested state equals the current type, it returns
			// early and raises no change notification.
			set {
				if (!IsUri) {
					throw new NotSupportedException("IsSubscribed against " + ChannelTypeName);
				}
				ChannelType type = value ? ChannelType.Subscribe : ChannelType.Uri;
				if (type == ChannelType) {
					return;
				}
				ChannelType = type;
				OnChannelChanged();
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定したチャンネルが RSS/RDF なら真、そうでなければ偽
		/// </summary>
		//============================================================================================
		public static bool GetIsSubscribed(NewsDataSet.ChannelRow row)
		{
			return row.ChannelType == (int)ChannelType.Subscribe;
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルがほかのチャンネルに連動している場合は真
		/// </summary>
		//============================================================================================
		public bool IsDynamic {
			get {
				// The walk starts at the parent, so this channel's own type is ignored. It returns
				// true only when some ancestor is of type Uri, meaning not subscribed. A Subscribe
				// ancestor does not count. For example, Folder → Uri → this gives true, and Folder
				// → Subscribe → this gives false. UnsafeEnqueueChildren uses this to skip such
				// channels unless dynamic ones are included.
				for (NewsDataSet.ChannelRow row = ChannelRow.ChannelRowParent; row != null;
				     row = row.ChannelRowParent) {
					if (row.ChannelType == (int)ChannelType.Uri) {
						return true;
					}
				}
				return false;
			}
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルがフィルタなら真を返します
		/// </summary>
		//============================================================================================
		public bool IsFilter {
			get { return ChannelType == ChannelType.Filter; }
		}

		//============================================================================================
		/// <summary>
		/// チャンネルの内部表現上の id
		/// </summary>
		//============================================================================================
		public int Id {
			get { return ChannelRow.ChannelId; }
		}

		//============================================================================================
		/// <summary>
		/// ユーザーが表示名に使用するチャンネルの名称
		/// </summary>
		/// <value>
		/// 次の優先端によって値を取得できます。Channel.Name に代入された場合は優先端によらず記憶します。
		/// <list type="number">
		/// <item>代入された空白以外の文字列</item>
		/// <item>配給元から取得した空白以外の文字列</item>
		/// <item>Uri 文字列を短く表現した文字列</item>
		/// <item>空の文字列</item>
		/// </list>
		/// </value>
		/// <remarks>
		/// ユーザーはこのプロパティを使用することが想定されている。
		/// NameRaw と name に null を代入した場合との実動作は同じとなる。
		/// </remarks>
		//============================================================================================
		public string Name {
			get { return GetName(ChannelRow); }
			set {
				// Assigning the value already stored does nothing.
				if (!ChannelRow.IsNameNull() && ChannelRow.Name == value) {
					return;
				}
				// A blank or whitespace-only name becomes null. This clears the user's name, so
				// GetName falls back to the feed title and then the Url. For example, "   " clears
				// it.
				if (value != null && value.Trim() == "") {
					value = null;
				}
				// If the name is already null and null is assigned, no write and no notification
				// happen.
				if (value == null && ChannelRow.IsNameNull()) {
					return;
				}
				// The order matters. The row is written first. Then the Imported flag is cleared,
				// marking the channel as edited by the user. Only then is News notified.
				ChannelRow.Name = value;
				IsImported = false;
				News.OnChannelChanged(this);
			}
		}

		//============================================================================================
		/// <summary>
		/// ユーザーが設定した表示名が取得できます。
		/// 未設定の場合は null を返します
		/// </summary>
		/// <remarks>
		/// ユーザーが設定した表示名の方が優先度が高く、
		/// 何も表示名が設定されていない場合は null を返す。
		/// </remarks>
		//============================================================================================
		public string NameRaw {
			get {
				// The name column is returned as stored. Unlike Name, there is no fallback to the
				// title or the Url.
				return ChannelRow.IsNameNull() ? null : ChannelRow.Name;
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定したチャンネルの表示名を取得することができます。
		/// </summary>
		/// <remarks>
		/// 次の優先端によって値を取得できます。<see cref="Name" /> を参照してください。<br/>
		/// <list type="number">
		/// <item>代入された空白以外の文字列</item>
		/// <item>配給元から取得した空白以外の文字列</item>
		/// <item>Uri 文字列を短く表現した文字列</item>
		/// <item>空の文字列</item>
		/// </list>
		/// </remarks>
		//============================================================================================
		public static string GetName(NewsDataSet.ChannelRow row)
		{
			// For a null row the result is an empty string, not an exception.
			if (row == null) {
				return "";
			}

			// Priority is the user name, then the feed title, then the Url. There is no whitespace
			// check here. The Name setter never stores a blank name, and feed titles arrive
			// trimmed through GetString, so blanks do not reach these columns by those paths.
			if (!row.IsNameNull()) {
				return row.Name;
			}

			if (!row.IstitleNull()) {
				return row.title;
			}

			if (!row.IsUrlNull()) {
				return row.Url.ToString();
			}

			return "";
		}

		//============================================================================================
		/// <summary>
		/// チャンネルのパスを取得できます
		/// ルートは含みません
		/// </summary>
		//============================================================================================
		public string FullPath {
			get {
				// The walk goes from this channel up to the one with no parent, adding each
				// resolved Name, and the reverse puts them top first. The channel with no parent
				// is included. For example, root "R", folder "A" and channel "B" give "R/A/B". Any
				// name that contains "/" is kept as is.
				ArrayList names = new ArrayList();
				for (Channel ch = this; ch != null; ch = ch.Parent) {
					names.Add(ch.Name);
				}
				string[] ary = (string[])names.ToArray(typeof(string));
				Array.Reverse(ary);
				return string.Join("/", ary);
			}
		}

		//============================================================================================
		/// <summary>
		/// ルートチャンネルかどうか
		/// </summary>
		//============================================================================================
		public bool IsRoot {
			// A channel is the root when its row has no parent row.
			get { return ChannelRow.ChannelRowParent == null; }
		}

		//============================================================================================
		/// <summary>
		/// チャンネルが URI を保持しているかどうか
		/// </summary>
		/// <remarks>
		/// ダミーチャンネル、エラーチャンネル以外は真を返します
		/// </remarks>
		//============================================================================================
		public bool HasUri {
			get { return GetHasUri(ChannelRow); }
		}

		//============================================================================================
		/// <summary>
		/// 指定された行が URI を保持しているかどうか
		/// </summary>
		//============================================================================================
		public static bool GetHasUri(NewsDataSet.ChannelRow row)
		{
			// Both conditions are required. The type must be Uri or Subscribe, and a Url must be
			// stored. A folder with a Url column set still gives false.
			return GetIsUri(row) && !row.IsUrlNull();
		}

		//============================================================================================
		/// <summary>
		/// チャンネルの URI
		/// </summary>
		/// <remarks>
		/// RSSNews は通常、チャンネル毎に一つの RSS または RDF 形式のファイルを読み込みます。
		/// このファイルの URI を取得する場合に使われます。
		/// 設定する場合は URI を相対でも設定できます。
		/// </remarks>
		//============================================================================================
		public string Url {
			get { return ChannelRow.Url; }
			set {
				// Changing the Url clears the Imported flag but raises no channel change
				// notification, unlike the Name setter.
				ChannelRow.Url = value;
				IsImported = false;
			}
		}

		//============================================================================================
		/// <summary>
		/// チャンネルの URI を System.Uri 形式で参照することができます
		/// </summary>
		//============================================================================================
		public Uri	Uri {
			// A new Uri is built on each access. A null, relative or malformed Url makes the
			// constructor throw, so UpdateCore fails at this point for such a channel.
			get { return new System.Uri(Url); }
		}

		/// <summary>
		/// The check covers this channel and every ancestor. It compares the stored Url with the
		/// absolute form of the given URI, ignoring case. ImportChannelList uses it to drop OPML
		/// outlines that point back up the chain.
		/// </summary>
		private bool IsInAnyParent(Uri uri)
		{
			string urlString = uri.AbsoluteUri;

			for (NewsDataSet.ChannelRow anc = ChannelRow; anc != null; anc = anc.ChannelRowParent) {
				if (!anc.IsUrlNull() && String.Compare(anc.Url, urlString, true) == 0) {
					return true;
				}
			}
			return false;
		}

		//============================================================================================
		/// <summary>
		/// チャンネルの RSS または RDF 形式ファイルにあるリンク、または自動探索したリンクを取得できます
		/// </summary>
		/// <remarks>
		/// 省略した場合は null を返します。
		/// 設定する場合は URI を相対でも設定できます。
		/// </remarks>
		//============================================================================================
		public string HtmlUrl {
			get { return GetHtmlUrl(ChannelRow); }
			set {
				NewsDataSet.ChannelRow row = ChannelRow;
				// A null or empty value clears the link column. The getter can still return the
				// Url afterwards if the channel is flagged as auto-discovered.
				if (value == null || value.Length == 0) {
					row.SetlinkNull();
					return;
				}
				row.link = value;
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定した行に対応するチャンネルのリンクを取得できます
		/// </summary>
		//============================================================================================
		private static string GetHtmlUrl(NewsDataSet.ChannelRow row)
		{
			// A non-empty feed link takes priority. If there is none, the Url is returned only for
			// channels marked AutoDiscovery. Read sets that mark when the loader found a feed link
			// through the page at this Url. In every other case the result is null.
			string result = row.IslinkNull() ? null : row.link;
			if (result != null && result.Length > 0) {
				return result;
			}

			return GetIsAutoDiscovery(row) ? row.Url : null;
		}

		//============================================================================================
		/// <summary>型検査</summary>
		//============================================================================================
		private void Ensure(ChannelType type)
		{
			// The message puts the expected type first and the actual type second. For example,
			// Ensure(ChannelType.Filter) on a folder gives "Filter expected but Folder".
			if (ChannelType != type) {
				throw new NotSupportedException(
					string.Format("{1} expected but {0}",
						ChannelType.ToString(), type.ToString())
				);
			}
		}

		//============================================================================================
		/// <summary>
		/// w3c ID 属性の値
		/// </summary>
		//============================================================================================
		public string SourceId {
			get {
				// An unset column reads as null. Export writes this value as the ng:id attribute
				// only in the extended format.
				return ChannelRow.IsSourceIdNull() ? null : ChannelRow.SourceId;
			}
			set {
				ChannelRow.SourceId = value;
			}
		}

		private string TraceCategory {
			// The category text joins the channel's resolved name and the current thread's name.
			// An unnamed thread gives null, which concatenates as empty brackets.
			get { return "Channel." + Name + "[" + Thread.CurrentThread.Name + "]"; }
		}

		//============================================================================================
		/// <summary>
		/// 自動的に既読にするかどうかを示す値を取得できます
		/// </summary>
		//============================================================================================
		public bool IsAutoMarkRead {
			// Only this row's own flag bit is tested, not its children. AutoMarkRead descends the
			// tree itself and stops at the first flagged channel.
			get { return Is(Flags.AutoMarkRead, false); }
		}

		//============================================================================================
		/// <summary>
		/// オフライン用のキャッシュを準備するかどうかを示す値を取得できます
		/// </summary>
		//============================================================================================
		public bool IsOffline {
			// Like IsAutoMarkRead, this tests only this row. MarkCacheOffline does the descent.
			get { return Is(Flags.Offline, false); }
		}

		//============================================================================================
		/// <summary>
		/// 指定したフラグが設定されているかどうかを取得できます
		/// </summary>
		//============================================================================================
		public bool Is(Flags flags, bool fRecursive)
		{
			return GetFlag(ChannelRow, flags, fRecursive);
		}

		//============================================================================================
		/// <summary>
		/// 指定したフラグが設定されているかどうかを取得できます
		/// </summary>
		//============================================================================================
		public static bool GetFlag(NewsDataSet.ChannelRow row, Flags flags, bool fRecursive)
		{
			// Any shared bit is enough, so a mask with several flags works as OR. For example, a
			// mask of AutoMarkRead|Offline on a row with only Offline gives true.
			Flags rowFlags = (Flags)row.Flags;
			if ((rowFlags & flags) != 0) {
				return true;
			}

			// With recursion on, descendants are searched depth first, and the search returns at
			// the first row that has a matching bit.
			if (fRecursive) {
				foreach (NewsDataSet.ChannelRow childRow in row.GetChannelRows()) {
					if (GetFlag(childRow, flags, fRecursive)) {
						return true;
					}
				}
			}
			return false;
		}

		//============================================================================================
		/// <summary>
		/// 指定したフラグが設定されているかどうかを取得できます
		/// </summary>
		//============================================================================================
		public static bool GetFlagParents(NewsDataSet.ChannelRow row, Flags flags)
		{
			// This goes the other way from GetFlag. It tests the row itself and then each ancestor
			// up to the root. AddChild uses it to decide whether a new channel needs its own
			// AutoMarkRead bit.
			for (; row != null; row = row.ChannelRowParent) {
				Flags rowFlags = (Flags)row.Flags;
				if ((rowFlags & flags) != 0) {
					return true;
				}
			}

			return false;
		}

		//============================================================================================
		/// <summary>
		/// インポートされたチャンネルかどうかを示す値を取得できます
		/// </summary>
		//============================================================================================
		public bool IsImported {
			get { return GetIsImported(ChannelRow); }
			set { SetFlags(Flags.Imported, value); }
		}

		//============================================================================================
		/// <summary>
		/// インポートされたチャンネルかどうかを示す値を取得できます
		/// </summary>
		//============================================================================================
		public static bool GetIsImported(NewsDataSet.ChannelRow row)
		{
			// Imported is cleared by the Name and Url setters. Read checks it before adopting a
			// redirect target URL.
			return (row.Flags & (int)Flags.Imported) != 0;
		}

		//============================================================================================
		/// <summary>
		/// 自動で探索したチャンネルかどうかを示す値を取得することができます
		/// </summary>
		//============================================================================================
		public bool IsAutoDiscovery {
			get { return GetIsAutoDiscovery(ChannelRow); }
			set { SetFlags(Flags.AutoDiscovery, value); }
		}

		//============================================================================================
		/// <summary>
		/// 自動で探索したチャンネルかどうかを示す値を取得することができます
		/// </summary>
		//============================================================================================
		private static bool GetIsAutoDiscovery(NewsDataSet.ChannelRow row)
		{
			// Read sets this flag when the fetched URL led to a discovered feed link, and clears
			// it after a normal feed parse.
			return (row.Flags & (int)Flags.AutoDiscovery) != 0;
		}

		//============================================================================================
		/// <summary>
		/// 行を作成して、フラグを 32 ビット符号付き整数に保存します
		/// </summary>
		//============================================================================================
		public void SetFlags(Flags mask, bool fSet)
		{
			// The work is done by the shared News.SetFlags helper. It receives the column name
			// "Flags", the mask as an int, and whether to set it.
			News.SetFlags(ChannelRow, "Flags", (int)mask, fSet);
		}

		//============================================================================================
		/// <summary>
		/// 行を作成して、フラグを 32 ビット符号付き整数に保存します
		/// </summary>
		//============================================================================================
		public static void SetFlags(NewsDataSet.ChannelRow row, Flags mask, bool fSet)
		{
			// This static form lets AddChild change flags on a row before any Channel exists for
			// it.
			News.SetFlags(row, "Flags", (int)mask, fSet);
		}

		//============================================================================================
		/// <summary>
		/// フォルダを追加できるかどうか
		/// </summary>
		//============================================================================================
		public bool CanAddFolder {
			// A folder, or any channel that already has children, can hold a new folder.
			get { return IsFolder || HasChildren; }
		}

		//============================================================================================
		/// <summary>
		/// URI を追加できるかどうか
		/// </summary>
		//============================================================================================
		public bool CanAddUri {
			// URI channels can be placed only directly under a folder.
			get { return IsFolder; }
		}

		//============================================================================================
		/// <summary>
		/// フィルターを追加できるかどうか
		/// </summary>
		//============================================================================================
		public bool CanAddFilter {
			// Filters can be nested under other filters, as well as under folders or any channel
			// with children.
			get { return IsFolder || IsFilter || HasChildren; }
		}

		//============================================================================================
		/// <summary>
		/// チャンネル種別に対応した追加ができるかどうか
		/// </summary>
		//============================================================================================
		public bool CanAdd(ChannelType type)
		{
			// Only Folder, Filter and Uri are answered. Subscribe, Error and any other value give
			// false. Because of this, CanCopyTo tests subscribed channels through IsUri and
			// CanAddUri and does not go through this method.
			switch (type) {
			case ChannelType.Folder:
				return CanAddFolder;
			case ChannelType.Filter:
				return CanAddFilter;
			case ChannelType.Uri:
				return CanAddUri;
			}
			return false;
		}

		//============================================================================================
		/// <summary>
		/// チャンネルが削除できる型または状態であれば真を返します
		/// </summary>
		//============================================================================================
		public bool CanDelete {
			// The root and the Error channel cannot be deleted. CanCopy uses the same rule, so
			// CanMove is the same rule too.
			get { return !IsRoot && ChannelType != ChannelType.Error; }
		}

		//============================================================================================
		/// <summary>
		/// チャンネルがコピーできる型または状態であれば真を返します
		/// </summary>
		//============================================================================================
		public bool CanCopy {
			get { return !IsRoot && ChannelType != ChannelType.Error; }
		}

		//============================================================================================
		/// <summary>
		/// チャンネルが移動できる型または状態であれば真を返します
		/// </summary>
		//============================================================================================
		public bool CanMove {
			get { return CanCopy && CanDelete; }
		}

		//============================================================================================
		/// <summary>
		/// 別の場所にコピーできるチャンネルかどうかを返します
		/// </summary>
		//============================================================================================
		public bool CanCopyTo(Channel to)
		{
			// The checks run in order. First this channel must be copyable. Then the target must
			// accept this kind of channel, must not be the Error channel, and must not be this
			// channel or one of its descendants. Last, the target must not already be this
			// channel's direct parent, so copying into the current parent is refused as well.
			if (!CanCopy) {
				return false;
			}

			// A channel's kind is checked against the target's rules. An Error channel matches
			// none of the three kinds, but CanCopy has already rejected it.
			if ((IsFolder && !to.CanAddFolder)
			    || (IsFilter && !to.CanAddFilter)
			    || (IsUri && !to.CanAddUri)) {
				return false;
			}

			if (to.ChannelType == ChannelType.Error) {
				// エラーチャンネルには移動できない
				return false;
			}
			// IsChildOf also matches the channel itself, so this one test blocks both a copy onto
			// itself and a move that would put a channel under its own subtree and form a cycle.
			if (to.IsChildOf(this)) {
				// 自分自身か子チャンネルには移動できない
				return false;
			}
			if (ChannelRow.ChannelRowParent == to.ChannelRow) {
				// すでに直下にある
				return false;
			}
			return true;
		}

		//============================================================================================
		/// <summary>
		/// 別の場所に移動できるチャンネルかどうかを返します
		/// </summary>
		//============================================================================================
		public bool CanMoveTo(Channel to)
		{
			// Moving requires the same checks as copying, plus deletability. Both currently come
			// down to the root and Error rules.
			if (!CanMove) {
				return false;
			}

			return CanCopyTo(to);
		}

		//============================================================================================
		/// <summary>
		/// 子供を含めてすべてのノードを購読するか購読を解除するかを指定します
		/// </summary>
		//============================================================================================
		public void Subscribe(bool fSubscribe)
		{
			// Subscribing stops at the first unsubscribed URI channel on each branch. That channel
			// is subscribed and its children are not visited, while an already subscribed channel
			// passes the call down to its children.
			if (IsUri) {
				if (fSubscribe) {
					if (!IsSubscribed) {
						IsSubscribed = true;
						return;
					}
				} else {
					// A URI channel is unsubscribed only when no descendant is subscribed.
					// Otherwise the call goes down first. For example, with A and child B both
					// subscribed, Subscribe(false) on A unsubscribes only B, and a second call
					// unsubscribes A.
					if (!IsAnyChildrenSubscribed(ChildChannels)) {
						IsSubscribed = false;
						return;
					}
				}
			}

			// Folders, filters and URI channels that did not return above all pass the call to
			// every child.
			foreach (Channel child in ChildChannels) {
				child.Subscribe(fSubscribe);
			}
		}

		/// <summary>
		/// The search is depth first through every level. It returns true at the first subscribed
		/// channel and false for an empty array.
		/// </summary>
		private static bool IsAnyChildrenSubscribed(Channel[] channels)
		{
			foreach (Channel ch in channels) {
				if (ch.IsSubscribed || IsAnyChildrenSubscribed(ch.ChildChannels)) {
					return true;
				}
			}
			return false;
		}

		//============================================================================================
		/// <summary>
		/// フォルダにあるすべてのチャンネルを既読にします
		/// </summary>
		//============================================================================================
		public void MarkReadAll()
		{
			// Only news rows linked directly to this channel's row are marked. Rows of descendant
			// channels are not. BeginUpdate uses this on the error channel before each update run.
			NewsItem.MarkRead(ChannelRow.GetNewsRows(), true);
		}

		//============================================================================================
		/// <summary>
		/// フォルダ内にある IsLastUpdate フラグをクリアします
		/// </summary>
		//============================================================================================
		void ClearIsLastUpdateAll()
		{
			// The view is limited to this channel's id and to items flagged LastUpdate. Every such
			// row then has the flag cleared. ReadRss calls this inside its writer lock before it
			// merges a new batch.
			using (NewsItemView view = new NewsItemView(News.News)) {
				view.ChannelIds = new int[] {Id};
				view.FilterTimeSpan = TimeSpan.Zero;
				view.AppendFilter(NewsItem.Flags.LastUpdate, FilterType.Filter);
				view.ApplyFilter();

				using (News.DataLock.AcquireReaderLock())
				foreach (DataRowView vw in view) {
					NewsDataSet.NewsRow row = (NewsDataSet.NewsRow)vw.Row;
					NewsItem.SetIsLastUpdate(row, false);
				}
			}
		}

		//============================================================================================
		/// <summary>
		/// 別の場所に移動します
		/// </summary>
		//============================================================================================
		public void MoveTo(Channel to)
		{
			// Callers that do not check CanMoveTo first get an ApplicationException here.
			if (!CanMoveTo(to)) {
				throw new ApplicationException("ここに移動することはできません");
			}

			// The batch bracket is closed in finally, so EndBatchChange runs even when a
			// notification throws.
			News.BeginBatchChange();
			try {
				// Parent reads ChannelRowParent, so after the next line it would return the
				// target. It has to be captured first. CanMove excludes the root, so the old
				// parent is not null.
				Channel oldParent = Parent;		// 親を変更する前に取得する
				ChannelRow.ChannelRowParent = to.ChannelRow;
				oldParent.OnChannelChanged();
				to.OnChannelChanged();
			} finally {
				News.EndBatchChange();
			}
		}

		//============================================================================================
		/// <summary>
		/// 別の場所にコピーします
		/// </summary>
		//============================================================================================
		public void CopyTo(Channel to)
		{
			// The same rule as MoveTo applies. A refused copy throws ApplicationException.
			if (!CanCopyTo(to)) {
				throw new ApplicationException("ここにコピーすることはできません");
			}

			// Only the target gets a change notification. The source tree is unchanged.
			News.BeginBatchChange();
			try {
				CopyToCore(to);
				to.OnChannelChanged();
			} finally {
				News.EndBatchChange();
			}
		}

		//============================================================================================
		/// <summary>
		/// ユーザーごとにコピーすることを禁止されている箇所を除くフィールドをコピーする
		/// </summary>
		//============================================================================================
		public void CopyToCore(Channel to)
		{
			// The copy receives the resolved display name. When the source has no user name, its
			// feed title or Url is stored as the copy's Name. This public method runs no CanCopyTo
			// check and no batch bracket.
			Channel newChannel = to.AddChild(ChannelType, Name);
			NewsDataSet.ChannelRow src = ChannelRow;
			NewsDataSet.ChannelRow dest = newChannel.ChannelRow;

			// Only the columns in ColumnsToCopy are copied, and only when they are not null.
			// Copying Flags overwrites any AutoMarkRead bit that AddChild set. Title, link,
			// description, images, news items and cache validators are not copied, so a copied
			// feed starts empty.
			foreach (string colname in ColumnsToCopy) {
				if (!src.IsNull(colname)) {
					dest[colname] = src[colname];
				}
			}

			// Children are copied recursively under the new channel, so the whole subtree is
			// copied with the same nesting.
			foreach (Channel child in ChildChannels) {
				child.CopyToCore(newChannel);
			}
		}

		//============================================================================================
		/// <summary>
		/// オフライン利用できるようにキャッシュの準備をする
		/// </summary>
		//============================================================================================
		public void MarkCacheOffline()
		{
			// Once a channel has the Offline flag, its unread-or-later items are prepared through
			// one view filtered by this channel, and its children are not visited one by one.
			// Channels without the flag pass the call to every child instead.
			if (IsOffline) {
				using (NewsItemView view = new NewsItemView(News)) {
					view.ItemViewState = NewsItemView.ItemViewStateValues.UnreadOrLater;
					view.FilterTimeSpan = TimeSpan.Zero;
					view.ApplyFilter(this);
					view.MarkCacheOffline();
				}
			} else {
				foreach (Channel channel in ChildChannels) {
					channel.MarkCacheOffline();
				}
			}
		}

		//============================================================================================
		/// <summary>
		/// 自動既読の設定に従ってアイテムを既読にして、そのアイテム数を返す
		/// </summary>
		/// <param name="fExcept">真の場合、自動既読に設定されたチャンネル以外のアイテムを既読にする</param>
		//============================================================================================
		public int AutoMarkRead(bool fExcept)
		{
			// When fExcept is true, items are marked read everywhere under this channel except in
			// channels flagged AutoMarkRead. Otherwise only the flagged channels are processed.
			if (fExcept) {
				return AutoMarkReadExcept();
			}
			return AutoMarkRead();
		}

		//============================================================================================
		/// <summary>
		/// アイテムを既読にして、そのアイテム数を返す
		/// </summary>
		//============================================================================================
		private int AutoMarkRead()
		{
			// This works like MarkCacheOffline. The first flagged channel on each branch is
			// handled through a view of its unread items, and its descendants are not visited
			// separately. The count is taken before marking, and the writer lock is held for the
			// whole loop.
			int ret = 0;
			if (IsAutoMarkRead) {
				using (News.DataLock.AcquireWriterLock())
				using (NewsItemView view = new NewsItemView(News)) {
					view.ItemViewState = NewsItemView.ItemViewStateValues.Unread;
					view.ApplyFilter(this);
					ret += view.Count;
					foreach (DataRowView vw in view) {
						NewsDataSet.NewsRow row = (NewsDataSet.NewsRow)vw.Row;
						NewsItem.MarkRead(row, true);
					}
				}
			} else {
				foreach (Channel channel in ChildChannels) {
					ret += channel.AutoMarkRead();
				}
			}
			return ret;
		}

		//============================================================================================
		/// <summary>
		/// アイテムを既読にして、そのアイテムの数を返す
		/// </summary>
		//============================================================================================
		private int AutoMarkReadExcept()
		{
			// This takes three steps. It collects every unread item under this channel, keyed by
			// ItemId. It removes those that belong to flagged channels. It marks the rest read.
			// For example, with 10 unread items of which 3 sit in a flagged child, 7 items are
			// marked and 7 is returned.
			Hashtable hash;

			using (News.DataLock.AcquireWriterLock())
			using (NewsItemView view = new NewsItemView(News)) {
				view.ItemViewState = NewsItemView.ItemViewStateValues.Unread;
				view.ApplyFilter(this);
				hash = new Hashtable(view.Count);
				foreach (DataRowView vw in view) {
					NewsDataSet.NewsRow row = (NewsDataSet.NewsRow)vw.Row;
					// Hashtable.Add throws ArgumentException if two rows in the view share an
					// ItemId.
					hash.Add(row.ItemId, row);
				}
			}

			// The collecting lock has been released before this point. Each removal pass takes its
			// own lock, and marking happens with no lock held here, which is why the Deleted
			// assertion follows.
			AutoMarkReadExcept(hash);

			int ret = hash.Count;
			foreach (NewsDataSet.NewsRow value in hash.Values) {
				Debug.Assert(value.RowState != DataRowState.Deleted);
				NewsItem.MarkRead(value, true);
			}
			return ret;
		}

		//============================================================================================
		/// <summary>
		/// 自動既読に設定されたチャンネルのアイテムをハッシュから取り除く
		/// </summary>
		//============================================================================================
		private void AutoMarkReadExcept(Hashtable hash)
		{
			// A flagged channel removes its own unread items from the set through its view, and
			// its descendants are not visited. Channels without the flag pass the call to every
			// child.
			if (IsAutoMarkRead) {
				using (News.DataLock.AcquireWriterLock())
				using (NewsItemView view = new NewsItemView(News)) {
					view.ItemViewState = NewsItemView.ItemViewStateValues.Unread;
					view.ApplyFilter(this);
					foreach (DataRowView vw in view) {
						NewsDataSet.NewsRow row = (NewsDataSet.NewsRow)vw.Row;
						hash.Remove(row.ItemId);
					}
				}
			} else {
				foreach (Channel channel in ChildChannels) {
					channel.AutoMarkReadExcept(hash);
				}
			}
		}

		//============================================================================================
		/// <summary>
		/// プロトコル形式の、このチャンネルの URL
		/// </summary>
		//============================================================================================
		public string ProtocolUrl {
			get { return "rssnews://Channel/" + Id; }
		}

		//============================================================================================
		/// <summary>
		/// プロトコル形式の、このチャンネルの URL
		/// </summary>
		//============================================================================================
		public static string GetProtocolUrl(NewsDataSet.ChannelRow row)
		{
			return "rssnews://Channel/" + row.ChannelId;
		}

		//============================================================================================
		/// <summary>
		/// プロトコル形式の URL からチャンネル ID を取得する
		/// </summary>
		//============================================================================================
		public static int IdFromProtocolUrl(string url)
		{
			const string header = "rssnews://Channel/";
			// The prefix is compared without regard to case. Any other prefix returns 0.
			if (String.Compare(url, 0, header, 0, header.Length, true) != 0) {
				return 0;
			}

			url = url.Substring(header.Length);
			return int.Parse(url);
		}

		//============================================================================================
		/// <summary>
		/// 親チャンネルを取得します
		/// </summary>
		/// <remarks>
		/// このチャンネルが親を持たない場合は null を返します。
		/// </remarks>
		//============================================================================================
		public Channel Parent {
			get { return GetParent(ChannelRow); }
		}

		//============================================================================================
		/// <summary>
		/// 親チャンネルを取得します
		/// </summary>
		/// <remarks>
		/// 指定した NewsDataSet.ChannelRow が親を持たない場合は null を返します。
		/// </remarks>
		//============================================================================================
		private static Channel GetParent(NewsDataSet.ChannelRow row)
		{
			// The parent is resolved through FromChannelRow, so the result is the cached shared
			// instance, not a new object.
			NewsDataSet.ChannelRow parent = row.ChannelRowParent;
			if (parent == null) {
				return null;
			}

			return FromChannelRow(parent);
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルが指定したチャンネルの下層チャンネルかどうかを返す
		/// </summary>
		/// <remarks>
		/// このチャンネルではなく、親を確認する
		/// </remarks>
		//============================================================================================
		public bool IsChildOf(Channel channel)
		{
			// The check starts at this channel itself, so a.IsChildOf(a) is true. CanCopyTo relies
			// on this.
			return IsChildOf(ChannelRow, channel.ChannelRow);
		}

		//============================================================================================
		/// <summary>
		/// 最初のパラメーターの行が2番目のパラメーターの行の下位にあるかどうかを示す値を返す
		/// </summary>
		/// <remarks>
		/// 最初の行と言うよりも、親をたどる
		/// </remarks>
		//============================================================================================
		public static bool IsChildOf(NewsDataSet.ChannelRow child, NewsDataSet.ChannelRow parent)
		{
			// Rows are matched by ChannelId, not by reference. The walk ends at the row with no
			// parent.
			int id = parent.ChannelId;
			for (; child != null; child = child.ChannelRowParent) {
				if (child.ChannelId == id) {
					return true;
				}
			}
			return false;
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルが子チャンネルを持つかどうかを取得します
		/// </summary>
		//============================================================================================
		public bool HasChildren {
			// The child rows are gathered again on each access.
			get { return ChannelRow.GetChannelRows().Length > 0; }
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルの子チャンネルを取得します
		/// </summary>
		//============================================================================================
		public Channel[] ChildChannels {
			// A new array is built on every access. Its elements are still the cached Channel
			// instances, so comparing them by reference works.
			get { return FromChannelRows(ChannelRow.GetChannelRows()); }
		}

		//============================================================================================
		/// <summary>
		/// 新しい子チャンネルを追加します
		/// </summary>
		//============================================================================================
		public Channel AddChild(ChannelType type, string name)
		{
			return AddChild(Table, type, this, name, null);
		}

		//============================================================================================
		/// <summary>
		/// 新しい子チャンネルを追加します
		/// </summary>
		//============================================================================================
		public Channel AddChild(string name, Uri uri, bool fSubscribe)
		{
			// The choice between Subscribe and Uri is fixed at creation. The URI is stored in its
			// absolute form.
			Channel child = AddChild(Table, fSubscribe ? ChannelType.Subscribe : ChannelType.Uri, this, name, uri);
			return child;
		}

		//============================================================================================
		/// <summary>
		/// 新しい子チャンネルを追加します
		/// </summary>
		//============================================================================================
		public Channel AddChild(Uri uri, bool fSubscribe)
		{
			// The cast picks the name-and-URI overload. With a null name, the new channel shows
			// its feed title or Url.
			return AddChild((string)null, uri, fSubscribe);
		}

		//============================================================================================
		/// <summary>
		/// チャンネルの作成、名称を設定、URL の設定
		/// </summary>
		//============================================================================================
		internal static Channel AddChild(NewsDataSet.ChannelDataTable tbl, ChannelType type, Channel parent,
		                                 string name, Uri uri)
		{
			// The row is filled before it is added. The name goes through the same blank-to-null
			// rule as the Name setter, and the parent link is set before AddChannelRow, so the row
			// enters the table already placed in the tree.
			NewsDataSet.ChannelRow newRow = tbl.NewChannelRow();
			newRow.ChannelType = (byte)type;
			newRow.Name = (name != null && name.Trim() != "") ? name : null;
			if (uri != null) {
				newRow.Url = uri.AbsoluteUri;
			}

			newRow.ChannelRowParent = (parent != null) ? parent.ChannelRow : null;
			tbl.AddChannelRow(newRow);

			News news = (News)tbl.DataSet;
			// GetFlagParents tests the new row and its ancestors. The flag is set only when none
			// of them carries it. So when a whole branch is added, only its top channel gets
			// AutoMarkRead, which fits AutoMarkRead stopping at the first flagged channel.
			if (news.UserOptions.IsAutoMarkReadExcept) {
				// 先祖に自動既読の指定がなければ、このチャンネルを自動既読にする
				if (!GetFlagParents(newRow, Flags.AutoMarkRead)) {
					SetFlags(newRow, Flags.AutoMarkRead, true);
				}
			}

			// Only the parent is notified. A top-level row added with no parent raises no
			// notification here.
			if (parent != null) {
				// 親があるなら親にチャンネルの更新を通知
				news.OnChannelChanged(parent);
			}

			// The returned Channel is created and cached in the new row at this point.
			return FromChannelRow(newRow);
		}

		//============================================================================================
		/// <summary>
		/// 指定した型および名称に適合する子チャンネルを検索する
		/// </summary>
		//============================================================================================
		public Channel FindChild(ChannelType type, string name)
		{
			// Both type and resolved Name must match exactly, with case counted. Because the
			// resolved Name falls back to the feed title or Url, a channel with no user name can
			// match on those. The first match in child order wins.
			foreach (Channel ch in ChildChannels) {
				if (ch.ChannelType == type && ch.Name == name) {
					return ch;
				}
			}

			return null;
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルを親チャンネルから削除する
		/// </summary>
		//============================================================================================
		public void Delete()
		{
			// Deletion always goes through the parent's DeleteChild, which also raises the
			// parent's change notification.
			Delete(ChannelRow);
		}

		//============================================================================================
		/// <summary>
		/// 指定したチャンネルを親チャンネルから削除する
		/// </summary>
		//============================================================================================
		public static void Delete(NewsDataSet.ChannelRow row)
		{
			// A row already Deleted or Detached returns at once, so a second Delete on the same
			// row does nothing.
			if ((row.RowState & (DataRowState.Deleted | DataRowState.Detached)) != 0) {
				return;
			}

			// The parent is looked up before deletion because the parent link cannot be read from
			// a deleted row.
			Channel parent = GetParent(row);
			NewsDataSet.ChannelRow pent = parent.ChannelRow;

			parent.DeleteChild(row);

			// Starting at the former parent, every ancestor that has a URI loses its ETag and
			// LastModified. InitializeRequest adds conditional headers only when these columns are
			// set, so the next fetch of such an ancestor is unconditional and rereads its full
			// content.
			for (; pent != null; pent = pent.ChannelRowParent) {
				if (GetHasUri(pent)) {
					ClearLastModified(pent);
				}
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定した子チャンネルを親チャンネルから削除します
		/// </summary>
		//============================================================================================
		public void DeleteChild(NewsDataSet.ChannelRow child)
		{
			// Rows are compared by reference. A row under another parent throws ArgumentException
			// and is left untouched.
			if (child.ChannelRowParent != ChannelRow) {
				throw new ArgumentException("Channel.Remove: Child is not mine");
			}

			child.Delete();
			News.OnChannelChanged(this);
		}

		//============================================================================================
		/// <summary>
		/// URI を指定してチャンネルを追加する
		/// </summary>
		//============================================================================================
		public Channel AddChannel(IWin32Window owner, string name, string url)
		{
			// Duplicates are searched from the root, whatever channel this method is called on.
			// FindChannel has three possible results: the root means the user cancelled, another
			// channel is the existing match to use, and null means a new channel should be
			// created.
			Channel root = News.RootChannel;
			Channel found = root.FindChannel(owner, url);

			if (found == root) {
				// キャンセル
				return null;
			} else if (found != null) {
				// 既存のチャンネル
				return found;
			}

			// The new channel is created under this channel and is subscribed. An invalid url
			// string makes the Uri constructor throw.
			found = AddChild(new Uri(url), true);

			// A null or empty name leaves the Name column unset, so the feed title is shown once
			// it is fetched.
			if (name != null && name.Length > 0) {
				found.Name = name;
			}
			return found;
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルと、その子チャンネルから成る階層の中から指定した URL を探す
		/// </summary>
		//============================================================================================
		private Channel FindChannel(IWin32Window owner, string url)
		{
			// Only exact URL matches count here, because name is null. FindByNameOrUrl normalizes
			// the url and skips name matching when the name is empty.
			Channel[] found = FindByNameOrUrl(null, url, false);

			if (found == null || found.Length == 0) {
				// 見つからなかった場合は null を返す
				return null;
			}

			System.Text.StringBuilder message = new System.Text.StringBuilder(256);
			message.Append("指定された URL はすでに存在します。\r\n\r\n");
			Channel subscribed = null;

			// Every match goes into the message, with a marker on subscribed ones. Only the first
			// subscribed match is kept as the answer for the OK-only dialog.
			foreach (Channel ch in found) {
				if (ch.IsSubscribed) {
					message.Append("[購読中] ");
					if (subscribed == null) {
						subscribed = ch;
					}
				}
				message.Append(ch.Name);
				Channel parent = ch.Parent;
				if (parent != null) {
					message.Append(" - ");
					message.Append(parent.FullPath);
				}
				message.Append(Environment.NewLine);
			}
			message.Append(Environment.NewLine);

			DialogResult result;
			// When a subscribed match exists, the user can only confirm, and that match is
			// returned. Otherwise Yes subscribes the first match and returns it, No returns null
			// so the caller creates a new channel, and Cancel returns this channel as the cancel
			// marker.
			if (subscribed != null) {
				message.Append("購読中のニュースを表示します。");
				result = MessageBox.Show(owner, message.ToString(), "新規作成", MessageBoxButtons.OK, MessageBoxIcon.Question);
			} else {
				message.Append("このニュースを購読しますか? [いいえ] をクリックすると新たに作成します。");
				result = MessageBox.Show(owner, message.ToString(), "新規作成",
				                         MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			}

			switch (result) {
			case DialogResult.OK:
				return subscribed;
			case DialogResult.Yes:
				Channel first = found[0];
				first.Subscribe(true);
				return first;
			case DialogResult.Cancel:
				return this;
			default:
				return null;
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定した名称または URL が該当するチャンネルを配列として取得します
		/// </summary>
		//============================================================================================
		public Channel[] FindByNameOrUrl(string name, string url, bool fPartial)
		{
			ArrayList list = new ArrayList();

			//URL を正規化
			if (url != null) {
				url = url.Trim().TrimEnd('/').ToLower();
			}

			//Name を正規化
			if (name != null) {
				name = name.Trim().ToLower();
			}

			FindByNameOrUrl(list, name, url, fPartial);
			return (Channel[])list.ToArray(typeof(Channel));
		}

		//============================================================================================
		/// <summary>
		/// 指定した名称または URL が該当するチャンネルを配列として取得します
		/// </summary>
		//============================================================================================
		private void FindByNameOrUrl(ArrayList list, string name, string url, bool fPartial)
		{
			// Only channels with a URI can match. Children are always searched, even under folders
			// or filters that cannot match themselves.
			if (HasUri) {
				bool	add = false;

				// ユーザーが設定した名称による検査
				if (IsMatch(name, Name, fPartial)) {
					add = true;
				}

				// URL の一致による検査
				if (url != null && url.Length > 0) {
					// The stored Url and feed link are compared after trailing slashes are
					// removed, to match the normalized search url. The link is tried only when the
					// Url did not match.
					if (!add && HasUri && IsMatch(url, Url.TrimEnd('/'), fPartial)) {
						add = true;
					}

					NewsDataSet.ChannelRow r = ChannelRow;
					if (!add && !r.IslinkNull() && IsMatch(url, r.link.TrimEnd('/'), fPartial)) {
						add = true;
					}
				}

				// 該当したチャンネルを一覧に追加する
				if (add) {
					list.Add(this);
				}
			}

			// サイト以下のチャンネルについても検査する
			foreach (Channel child in ChildChannels) {
				child.FindByNameOrUrl(list, name, url, fPartial);
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定したテキストが該当するかどうかを検査する
		/// </summary>
		//============================================================================================
		private static bool IsMatch(string usertext, string text, bool fPartial)
		{
			// An empty search term never matches. This is how FindChannel's null name turns name
			// matching off.
			if (usertext == null || usertext.Length == 0) {
				// 未入力
				return false;
			}

			if (text == null || text.Length == 0) {
				// サイト名称が未設定
				return false;
			}

			text = text.ToLower();
			if (fPartial) {
				return text.IndexOf(usertext) >= 0;
			}

			return String.Compare(usertext, text) == 0;
		}

		//============================================================================================
		/// <summary>
		/// チャンネルが配給する情報の取得を開始する
		/// </summary>
		//============================================================================================
		public void BeginUpdate(bool saveBeforeUpdate)
		{
			News news = News;
			// News can veto the update, and then nothing is enqueued.
			if (news.OnBeforeUpdate()) {
				return;
			}

			// The error channel's items are marked read at the start of each update run.
			news.ErrorChannel.MarkReadAll();
			if (saveBeforeUpdate) {
				// A failure to save is ignored, so the update still goes ahead.
				try {
					news.Save();
				} catch {}
			}
			// This enqueues this channel if it is subscribed, then its descendants, skipping any
			// channel that has an unsubscribed URI ancestor.
			Enqueue(false, false);
		}

		//============================================================================================
		/// <summary>
		/// 子のチャンネルのすべてが配給する情報の取得を開始する
		/// </summary>
		//============================================================================================
		private void BeginUpdateChildren()
		{
			// 子のチャンネルを取得キューに登録
			Enqueue(true, true);
		}

		/// <summary>
		/// This channel's own feed is skipped when fFromChildren is true. Lists imported from OPML
		/// use that form, because the list itself was just read.
		/// </summary>
		private void Enqueue(bool fFromChildren, bool fIncludeDynamic)
		{
			News news = News;
			NewsUpdater updater = news.Updater;

			// The updater object is the lock for its queue. The methods with the Unsafe prefix
			// assume this lock is held.
			lock (updater) {
				if (fFromChildren) {
					UnsafeEnqueueChildren(fIncludeDynamic);
				} else {
					UnsafeEnqueue(fIncludeDynamic);
				}
			}
			// Worker threads are started only after the lock is released.
			news.Updater.EnsureThreadsRunning();
		}

		//============================================================================================
		/// <summary>
		/// 適切であれば、このチャンネルを Updater のキューに突っ込む
		/// </summary>
		//============================================================================================
		private void UnsafeEnqueue(bool fIncludeDynamic)
		{
			// Only subscribed channels with a stored Url are queued. Folders, filters and
			// unsubscribed URIs are passed through only to reach their children.
			if (IsSubscribed && HasUri) {
				News.Updater.UnsafeEnqueue(this);
			}

			UnsafeEnqueueChildren(fIncludeDynamic);
		}

		//============================================================================================
		/// <summary>
		/// 必要に応じて、子を含む下位にあるチャンネルを Updater のキューに突っ込む
		/// </summary>
		//============================================================================================
		private void UnsafeEnqueueChildren(bool fIncludeDynamic)
		{
			foreach (Channel channel in ChildChannels) {
				// The dynamic check is made per child. An excluded child's whole subtree is
				// skipped, since the descent continues only through UnsafeEnqueue.
				if (fIncludeDynamic || !channel.IsDynamic) {
					channel.UnsafeEnqueue(fIncludeDynamic);
				}
			}
		}

		//============================================================================================
		/// <summary>
		/// チャンネルの内容を更新する (バックグラウンドスレッドで動作)
		/// </summary>
		//============================================================================================
		internal void UpdateCore()
		{
			// This runs on an updater thread. A Url that cannot be parsed throws here, before any
			// request is made.
			Uri uri = Uri;

			Read(uri);
		}

		//============================================================================================
		/// <summary>
		/// RSS/RDF 形式のファイルの内容を取得して、送り込む
		/// </summary>
		//============================================================================================
		private void Read(Uri uri)
		{
			// The loader is disposed on every path. The user agent and conditional headers are set
			// before any fetch.
			using (WebLoader loader = new WebLoader(uri)) {
				loader.SetUserAgentIfValid(ProductInfo.UserAgent);

				InitializeRequest(loader.Request);
				try {
					// 自動的に URL を探す
					XmlNode link = loader.RssAutoDiscovery();
					// When the URL turned out to be a page that points to a feed, the discovered
					// node is imported as a channel list. ImportChannelList throws
					// NotSupportedException if its root is not opml. The channel is then flagged
					// AutoDiscovery, and the normal parse is skipped.
					if (link != null) {
						ImportChannelList(link);
						using (News.DataLock.AcquireWriterLock())
							IsAutoDiscovery = true;
						return;
					}

					// 探さなかった場合の取得及び解析
					XmlDocument doc = loader.GetXmlDocument();
					// The response can be non-HTTP, and then the cast gives null. In that case the
					// cache validators and redirect handling below are skipped.
					HttpWebResponse rs = loader.GetResponse() as HttpWebResponse;

					// The parse happens before the validators are stored, so a parse failure
					// leaves the old ETag and LastModified in place.
					Read(doc.DocumentElement);
					using (News.DataLock.AcquireWriterLock())
						IsAutoDiscovery = false;
					if (rs != null) {
						UpdateLastModified(rs);
						Uri redirectedUri = rs.ResponseUri;
						// A redirect target is adopted only for channels not marked Imported. Both
						// URLs are encoded before they are written into the HTML log entry.
						if (redirectedUri.AbsoluteUri != uri.AbsoluteUri && !IsImported)
						{
							News.AddLog(this, "提供元からの要求によって URL が自動変更されました",
							            "<p>以前の URL : <a href='" + HttpUtility.HtmlAttributeEncode(uri.AbsoluteUri) + "'>"
							            + HttpUtility.HtmlEncode(uri.AbsoluteUri)
							            + "</a><br>新しい URL : <a href='" + HttpUtility.HtmlAttributeEncode(redirectedUri.AbsoluteUri) + "'>"
							            + HttpUtility.HtmlEncode(redirectedUri.AbsoluteUri) + "</a></p>");
							using (News.DataLock.AcquireWriterLock())
								Url = redirectedUri.AbsoluteUri;
						}
					}
				} catch (System.Net.WebException ex) {
					// A 304 Not Modified reply comes as a WebException. It is treated as success,
					// and only the validators are refreshed. Any other web error propagates to the
					// caller.
					HttpWebResponse rs = ex.Response as HttpWebResponse;
					if (rs != null && rs.StatusCode == HttpStatusCode.NotModified) {
						UpdateLastModified(rs);
					} else {
						throw ex;
					}
				}
			}
		}

		//============================================================================================
		/// <summary>
		/// WebRequest オブジェクトにキャッシュの制御と If-Modified 要求を書き込む
		/// </summary>
		//============================================================================================
		private void InitializeRequest(WebRequest rq)
		{
			// If-None-Match is added for any request type when a non-empty ETag is stored.
			// If-Modified-Since can be set only through HttpWebRequest, so other request types
			// never send it.
			HttpWebRequest	httpWebRq = rq as HttpWebRequest;
			NewsDataSet.ChannelRow row = ChannelRow;

			// ETag 対応
			if (!row.IsETagNull()) {
				string eTag = row.ETag;
				if (eTag != null && eTag != "") {
					rq.Headers.Add("If-None-Match", eTag);
				}
			}

			// 変更があったら取得する対応
			if (httpWebRq != null && !row.IsLastModifiedNull()) {
				httpWebRq.IfModifiedSince = row.LastModified;
			}
		}

		//============================================================================================
		/// <summary>
		/// データ解析の完了後に、RSS から取得できる時刻の情報を記録する
		/// </summary>
		//============================================================================================
		private void UpdateLastModified(HttpWebResponse rs)
		{
			// The header is read before the lock is taken. Inside the lock the row state is
			// checked, so a channel removed by a concurrent list update is not written.
			NewsDataSet.ChannelRow row = ChannelRow;
			string eTag = rs.Headers["ETag"];

			using (News.DataLock.AcquireWriterLock()) {
				// A channel that a list update removed meanwhile is not written again.
				if (row.RowState == DataRowState.Detached) {
					return;
				}
				// A missing or empty ETag header stores null, so InitializeRequest sends no
				// If-None-Match next time.
				row.ETag = (eTag != null && eTag != "") ? eTag : null;
				row.LastModified = rs.LastModified;
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定した行にアクセスして更新時刻を消去する
		/// </summary>
		//============================================================================================
		public static void ClearLastModified(NewsDataSet.ChannelRow channelRow)
		{
			// This static form finds the News of the row itself, so Delete can clear ancestor rows
			// without needing their Channel instances.
			News news = News.GetNews(channelRow);

			using (news.DataLock.AcquireWriterLock()) {
				channelRow.SetETagNull();
				channelRow.SetLastModifiedNull();
			}
		}

		//============================================================================================
		/// <summary>
		/// XML からデータを読み込む
		/// </summary>
		//============================================================================================
		private void Read(XmlElement root)
		{
			// The root element's local name decides the path. "opml" goes to channel list import.
			// Everything else goes to the RSS reader.
			switch (root.LocalName) {
			case "opml":
				ImportChannelList(root);
				break;
			default:
				ReadRss(root);
				break;
			}
		}

		//============================================================================================
		/// <summary>
		/// RSS 形式の XML からデータを読み込む
		/// </summary>
		//============================================================================================
		private void ReadRss(XmlElement root)
		{
			// The channel's own fields are read first, then each item becomes a news row that is
			// not yet in the table. Items whose ReadNewsItem result is null are dropped.
			RssDocument rss = new RssDocument(root);
			ReadChannelItem(rss);

			ArrayList	items = new ArrayList();

			News news = News;
			// 追加前の行もテーブルの共有の記録領域に書き込むので、書き込みロックの中で作成する
			using (news.DataLock.AcquireWriterLock()) {
				foreach (XmlNode item in rss.ItemNodes) {
					NewsDataSet.NewsRow row = ReadNewsItem(rss, item);
					if (row != null) {
						items.Add(row);
					}
				}
			}

			// An empty batch returns before the LastUpdate flags are cleared, so the marks from
			// the previous fetch stay.
			if (items.Count == 0) {
				return;
			}

			// 変更を調べて、変更を保存する
			bool change = false;
			using (news.DataLock.AcquireWriterLock()) {
				// 直下のメッセージを最近マージしていないものにする
				ClearIsLastUpdateAll();

				foreach (NewsDataSet.NewsRow row in items) {
					// 含まれているか?
					NewsDataSet.NewsRow exists = NewsItem.FindDuplicatedRow(news, row);

					if (exists != null) {
						// 重複している
						exists.BeginEdit();

						if (!row.IsdescriptionNull()) {
							if (exists.IsdescriptionNull() || exists.description != row.description) {
								exists.description = row.description;
								change = true;
							}
						}

						NewsItem.SetIsLastUpdate(exists, true);
						exists.EndEdit();
					} else {
						// A new row is flagged LastUpdate and added to the table, which always
						// counts as a change.
						NewsItem.SetIsLastUpdate(row, true);
						news.AddNewsRow(row);
						change = true;
					}
				}
			}

			// The notification is raised after the writer lock is released, and only when
			// something was changed or added.
			if (change) {
				OnNewsItemChanged();
			}
		}

		//============================================================================================
		/// <summary>
		/// RSS から、チャンネル自身を構成している情報を取得する
		/// </summary>
		//============================================================================================
		private void ReadChannelItem(RssDocument rss)
		{
			// The title, link and description are written only when the feed gives a value
			// different from the stored one. Image changes happen inside the lock but do not
			// affect the change flag.
			NewsDataSet.ChannelRow row = ChannelRow;
			bool change = false;
			using (News.DataLock.AcquireWriterLock()) {
				change |= SetString(row, "title", rss.Title);
				change |= SetString(row, "link", rss.HtmlUrl);
				change |= SetString(row, "description", rss.Description);
				ReadChannelImage(rss);
			}
			if (change) {
				OnChannelChanged();
			}
		}

		//============================================================================================
		/// <summary>
		/// RSS から、チャンネルのイメージを取得する
		/// </summary>
		//============================================================================================
		private void ReadChannelImage(RssDocument rss)
		{
			// Only the first image row is used. A feed without an image URL deletes the existing
			// image row.
			NewsDataSet.ImageRow[] rows = ChannelRow.GetImageRows();
			NewsDataSet.ImageRow imageRow = (rows.Length == 0) ? null : rows[0];

			string url = rss.ImageUrl;
			if (url == null || url.Length == 0) {
				if (imageRow != null) {
					imageRow.Delete();
				}
				return;
			}

			// A new image row is linked to the channel and filled while still detached. It is
			// added to the table only at the end, while an existing row is updated in place.
			if (imageRow == null) {
				// 行を作成する
				imageRow = News.Image.NewImageRow();
				imageRow.ChannelRow = ChannelRow;
			}

			SetString(imageRow, "title", rss.ImageTitle);
			SetString(imageRow, "link", rss.ImageLink);
			SetString(imageRow, "url", rss.ImageUrl);
			if (imageRow.RowState == DataRowState.Detached) {
				News.Image.AddImageRow(imageRow);
			}
		}

		//============================================================================================
		/// <summary>
		/// RSS からニュース 1 件を取得する
		/// </summary>
		//============================================================================================
		private NewsDataSet.NewsRow ReadNewsItem(RssDocument rss, XmlNode item)
		{
			// Each field is set only when the element has text that is not blank, so missing
			// elements leave the column null.
			NewsDataSet.NewsRow row = NewNewsRow();
			row.BeginEdit();

			SetString(row, "title", rss.GetItemTitle(item));
			SetString(row, "link", rss.GetItemLink(item));
			SetString(row, "description", rss.GetItemDescription(item));
			SetString(row, "creator", rss.GetItemCreator(item));
			SetString(row, "subject", rss.GetItemSubject(item));

			// 見やすさのために、タイトルに含まれる先頭の四角は除去する
			if (!row.IstitleNull()) {
				// Trim removes '■' from both ends, not only the start. For example, "■■Title■"
				// becomes "Title".
				row.title = row.title.Trim('■');
			}

			GetDateTime(row, rss, item);

			row.EndEdit();
			return row;
		}

		//============================================================================================
		/// <summary>
		/// XML 要素から文字列を取り出して、行に書き込む
		/// </summary>
		/// <remarks>
		/// 書き込んだ場合、行のフィールドが更新状態になります
		/// </remarks>
		//============================================================================================
		private bool SetString(DataRow row, string columnName,
		                       XmlElement item, XmlNamespaceManager nsmgr, params string[] xpaths)
		{
			// The paths are tried in order, and the first one with text that is not blank decides,
			// even if its value matches what is already stored. ReadChannelListHead calls this
			// with a null namespace manager and the single path "title".
			foreach (string xp in xpaths) {
				string value = GetString(item.SelectSingleNode(xp, nsmgr));
				if (value != null) {
					return SetString(row, columnName, value);
				}
			}
			return false;
		}

		//============================================================================================
		/// <summary>
		/// XML 要素から文字列を取り出して、行に書き込む
		/// </summary>
		/// <remarks>
		/// 書き込んだ場合、行のフィールドが更新状態になります
		/// </remarks>
		//============================================================================================
		private bool SetString(DataRow row, string columnName, string value)
		{
			// A null value never overwrites a stored one.
			if (value == null) {
				return false;
			}

			// The current value is compared in string form, with DBNull read as empty. An equal
			// value therefore leaves the row unmodified and returns false. Only a real write
			// returns true.
			if (Convert.ToString(row[columnName]) == value) {
				return false;
			}
			row[columnName] = value;
			return true;
		}

		//============================================================================================
		/// <summary>
		/// RSS から取得できる時刻の情報を NewsDataSet.NewsRow に記録する
		/// </summary>
		//============================================================================================
		private void GetDateTime(NewsDataSet.NewsRow row, RssDocument rss, XmlNode item)
		{
			// A parsed item date is converted through News.FromLocalTime and marks the row as
			// having a source date. DateTime.MinValue means no date was present.
			try {
				DateTime dateTime = rss.GetItemDateTime(item);
				if (dateTime != DateTime.MinValue) {
					row.date = News.FromLocalTime(dateTime);
					NewsItem.SetHasSourceDate(row);
					return;
				}
			} catch (FormatException ex) {
				// A date that cannot be parsed is logged as a warning, and the item falls back to
				// the current time like an item with no date, without the source-date mark.
				News.AddWarning(this, ex.Message, ex);
			}
			row.date = News.FromLocalTime(DateTime.Now);
		}

		//============================================================================================
		/// <summary>
		/// XML 要素から文字列部分を取り出します。
		/// </summary>
		/// <remarks>
		/// string.Trim を内部で実行しているので、結果が空になる場合は空白ではなく null を返します。
		/// </remarks>
		//============================================================================================
		private string GetString(XmlNode node)
		{
			if (node == null) {
				return null;
			}

			// Whitespace-only text becomes null, so callers treat it as a missing element.
			string value = node.InnerText.Trim();
			return (value == "") ? null : value;
		}

		//============================================================================================
		/// <summary>
		/// OPML 形式の子チャンネルリストを読み込む
		/// </summary>
		//============================================================================================
		private void ImportChannelList(XmlNode root)
		{
			// This guard matters for auto-discovery, where the discovered node is passed straight
			// in.
			if (root.LocalName != "opml") {
				throw new NotSupportedException(string.Format("対応している形式ではありません: <{0}>", root.LocalName));
			}

			// The manager binds the ng prefix to the extended namespace so the @ng:type and @ng:id
			// lookups resolve.
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(root.OwnerDocument.NameTable);
			nsmgr.AddNamespace(RalneRoChannelPrefix, RalneRoChannelNamespace);

			// The head and all outlines are read under one writer lock inside a batch bracket.
			// BeginUpdateChildren then queues the imported channels, including dynamic ones, and
			// EndBatchChange runs even on failure.
			News.BeginBatchChange();
			try {
				using (News.DataLock.AcquireWriterLock()) {
					ReadChannelListHead(root);
					ImportChannelList(root.SelectSingleNode("body"), nsmgr);

					// ここでは DataLock を解除してから Update 関数を開始する
				}
				// 受信を開始する
				BeginUpdateChildren();
			} finally {
				News.EndBatchChange();
			}
		}

		//============================================================================================
		/// <summary>
		/// OPML のヘッダーから、チャンネル自身を構成している情報を取得する
		/// </summary>
		//============================================================================================
		private void ReadChannelListHead(XmlNode root)
		{
			// Only head/title is read, into the title column. A missing head leaves the channel as
			// it is.
			XmlElement head = (XmlElement)root.SelectSingleNode("head");
			if (head == null) {
				return;
			}

			NewsDataSet.ChannelRow row = ChannelRow;
			bool change = false;
			change |= SetString(row, "title", head, null,
			                    "title"
			);
			// A notification is needed only when no user Name hides the title, since otherwise the
			// displayed name does not change.
			if (change && row.IsNameNull()) {
				OnChannelChanged();
			}
		}

		//============================================================================================
		/// <summary>
		/// OPML 形式の子チャンネルリストの一部分を読み込む
		/// </summary>
		//============================================================================================
		private void ImportChannelList(XmlNode parentNode, XmlNamespaceManager nsmgr)
		{
			// Each outline at this level is passed to the synchronizer, and EndSynchronize runs
			// once after all of them.
			ChannelSynchronizer sync = new ChannelSynchronizer(this);

			foreach (XmlNode outline in parentNode.SelectNodes("outline")) {
				// The text attribute is preferred, with title as fallback. For the feed URL, the
				// lowercase spelling xmlurl is accepted as a fallback too.
				XmlNode textAttr = outline.SelectSingleNode("@text");	// OPML 1.1
				if (textAttr == null) {
					textAttr = outline.SelectSingleNode("@title");		// OPML 1.0
				}
				XmlNode nsTypeAttr = outline.SelectSingleNode("@ng:type", nsmgr);
				XmlNode nsIdAttr = outline.SelectSingleNode("@ng:id", nsmgr);
				XmlNode htmlUrlAttr = outline.SelectSingleNode("@htmlUrl");
				XmlNode xmlUrlAttr = outline.SelectSingleNode("@xmlUrl");

				if (xmlUrlAttr == null) {
					xmlUrlAttr = outline.SelectSingleNode("@xmlurl");
				}

				string typeAttr = (nsTypeAttr != null) ? nsTypeAttr.Value : "";
				string id = (nsIdAttr != null) ? nsIdAttr.Value : null;
				// An outline with a feed URL becomes a URI channel. The ng:type "subscribe" or
				// "opml" makes it subscribed, and no type makes it unsubscribed. Outlines with any
				// other type are skipped. An unparsable URL makes the Uri constructor throw and
				// ends the whole import.
				if (xmlUrlAttr != null) {
					bool fSubscribe = false;
					switch (typeAttr) {
					case "subscribe":
					case "opml":
						fSubscribe = true;
						goto case "";

					case "":
						Uri uri = new Uri(xmlUrlAttr.Value);
						if (IsInAnyParent(uri)) {
							break;		// 無限階層が発生するのを防ぐために、直上以前にある URI は拾わない
						}
						sync.Add(
							(textAttr != null) ? textAttr.Value : null,
							id,
							uri,
							(htmlUrlAttr != null) ? htmlUrlAttr.Value : null,
							fSubscribe
						);
						break;
					}
				} else {
					// An outline without a feed URL becomes a folder, or a filter when ng:type is
					// "filter". Any other type skips the outline and everything nested in it. The
					// nested outlines are imported under the new child recursively.
					ChannelType type = ChannelType.Folder;
					switch (typeAttr) {
					case "filter":
						type = ChannelType.Filter;
						goto case "";
					case "":
						string title = (textAttr != null) ? textAttr.Value : null;
						Channel child = sync.Add(type, title, id);
						child.ImportChannelList(outline, nsmgr);
						break;
					}
				}
			}

			sync.EndSynchronize();

			// Each level ends with this check, so any imported folder left empty after
			// synchronizing is removed, at every depth. CanDelete keeps the root.
			if (IsFolder && CanDelete && !HasChildren) {
				Delete();
			}
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルをファイルに書き出す
		/// </summary>
		/// <param name="filename">書き出すファイル名</param>
		/// <param name="fOriginal">Channel 属性を含むフォーマットで出力。false では一般的な OPML になる</param>
		//============================================================================================
		public void Export(string filename, bool fOriginal)
		{
			// The file is written as UTF-8 and closed in finally, even when export throws.
			XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			try {
				Export(writer, fOriginal);
			} finally {
				writer.Close();
			}
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルを OPML 形式の XML に変換し、文字列形式で得る
		/// </summary>
		/// <param name="fOriginal">Channel 属性を含むフォーマットで出力。false では一般的な OPML になる</param>
		//============================================================================================
		public string GetExportString(bool fOriginal)
		{
			// The XML is built in memory through a StringWriter and returned as text once the
			// writer is closed.
			StringWriter strWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(strWriter);
			xmlWriter.Formatting = Formatting.Indented;

			Export(xmlWriter, fOriginal);
			xmlWriter.Close();

			return strWriter.GetStringBuilder().ToString();
		}

		//============================================================================================
		/// <summary>
		/// このチャンネルを OPML 形式の XML に変換する
		/// </summary>
		/// <param name="fOriginal">Channel 属性を含むフォーマットで出力。false では一般的な OPML になる</param>
		//============================================================================================
		private void Export(XmlTextWriter writer, bool fOriginal)
		{
			// The document is built as an opml 1.0 root, with the extended namespace declared only
			// in the original format, an empty head, and a body holding this channel as the single
			// top outline.
			writer.WriteStartDocument();
			writer.WriteStartElement("opml");
			writer.WriteAttributeString("version", "1.0");
			if (fOriginal) {
				writer.WriteAttributeString("xmlns", RalneRoChannelPrefix, null, RalneRoChannelNamespace);
			}
			writer.WriteElementString("head", "");
			writer.WriteStartElement("body");

			Export(writer, fOriginal ? RalneRoChannelPrefix : null);

			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
		}

		/// <summary>
		/// A null prefix writes plain OPML. A prefix adds the extended ng:id and ng:type
		/// attributes. Error channels are left out along with their whole subtree.
		/// </summary>
		private void Export(XmlWriter xml, string prefix)
		{
			if (ChannelType == ChannelType.Error) {
				return;
			}

			xml.WriteStartElement("outline");
			NewsDataSet.ChannelRow row = ChannelRow;

			if (prefix != null && !row.IsSourceIdNull()) {
				xml.WriteAttributeString(prefix, "id", RalneRoChannelNamespace, row.SourceId);
			}

			// The text is the user name, falling back to the feed title. Unlike GetName, the Url
			// is never used as text.
			string text = NameRaw;
			if (text == null && !row.IstitleNull()) {
				text = row.title;
			}

			if (text != null) {
				xml.WriteAttributeString("text", text);
			}

			if ((text = HtmlUrl) != null) {
				xml.WriteAttributeString("htmlUrl", text);
			}

			// Auto-discovered channels get no xmlUrl, since their Url is the page written as
			// htmlUrl. A feed with children is marked ng:type "opml", which import reads back as a
			// subscribed list. In the extended format, filters are marked "filter".
			if (HasUri) {
				if (!IsAutoDiscovery) {
					xml.WriteAttributeString("xmlUrl", Url);
					if (prefix != null && HasChildren) {
						xml.WriteAttributeString(prefix, "type", RalneRoChannelNamespace, "opml");
					}
				}
			} else if (prefix != null && IsFilter) {
				xml.WriteAttributeString(prefix, "type", RalneRoChannelNamespace, "filter");
			}

			// Children are written as nested outline elements, which keeps the tree's shape.
			foreach (Channel child in ChildChannels) {
				child.Export(xml, prefix);
			}

			xml.WriteEndElement();
		}

		//============================================================================================
		/// <summary>
		/// ユーザーがユーザー インターフェイスで選択したチャンネルの階層から WHERE 句のフィルターを作成します
		/// </summary>
		//============================================================================================
		public void ApplyFilter(NewsItemView view)
		{
			// Both disable flags are reset on every call, so a previous call cannot leave them
			// set.
			view.IsRecursiveViewDisabled = false;
			view.IsFilterDisabled = false;

			// With the full feature, the root means no restriction, so the view's channel and
			// expression filters are reset.
			if (IsRoot && ProductInfo.IsFullFeature) {
				view.ResetChannelAndExpression();
				return;
			}

			NewsDataSet.ChannelRow row = ChannelRow;
			StringBuilder keywords = new StringBuilder(2048);
			ArrayList channelIds = new System.Collections.ArrayList();

			switch ((ChannelType)row.ChannelType) {
			case ChannelType.Filter:
				// Without the full feature, a filter acts only as its own channel id, and keyword
				// filtering is disabled.
				if (!ProductInfo.IsFullFeature) {
					view.IsFilterDisabled = true;
					channelIds.Add(Id);
					break;
				}

				// The loop climbs from this filter through its ancestors. Each filter on the way
				// ANDs in its own keywords. The first folder or URI ancestor adds the ids of the
				// feeds beneath it and ends the climb. For example, under folder F with filter A
				// holding filter B, selecting B gives the feeds under F with B AND A. The climb
				// stops before the root.
				for (;;) {
					switch ((ChannelType)row.ChannelType) {
					case ChannelType.Filter:
						// 先頭または最後の条件は、ほかのフィルターに含まれない可能性がある。
						// 自分自身もチェック
						AppendKeywordFilter(keywords, row, true);
						break;
					case ChannelType.Folder:
						TraverseChildrenForFilter(null, channelIds, row);
						break;
					case ChannelType.Error:
					case ChannelType.Uri:
					case ChannelType.Subscribe:
						TraverseChildrenForFilter(null, channelIds, row);
						break;
					}

					row = row.ChannelRowParent;
					if (row.ChannelRowParent == null) {
						// ルートを処理したので、ループを抜ける
						break;
					}

					if (channelIds.Count != 0) {
						// 連続していたフィルタが途切れた位置まで処理できたので、ループを抜ける
						break;
					}
				}
				break;

			default:
				// 理論上はこちらにこない
				throw new NotSupportedException(((ChannelType)row.ChannelType).ToString() + " not listed in switch");

			case ChannelType.Error:				// ちゃんちゃらおかしいケース
			case ChannelType.Uri:				// 更新前の RSS/RDF 形式等
			case ChannelType.Subscribe:			// RSS/RDF 形式
				// Without the full feature, a feed with children shows only its own items, and
				// recursive view is disabled.
				if (!ProductInfo.IsFullFeature && HasChildren) {
					view.IsRecursiveViewDisabled = true;
					channelIds.Add(Id);
					break;
				}

				// A feed without children contributes its own id. A feed with children contributes
				// the feeds beneath it. If none are found, the folder logic below handles its
				// keyword filters.
				TraverseChildrenForFilter(null, channelIds, row);
				if (channelIds.Count != 0) {
					break;
				}
				// 参照する先がない場合は、フォルダの下層参照チェックに回って、キーワードを調べる
				goto case ChannelType.Folder;

			case ChannelType.Folder:
				if (!ProductInfo.IsFullFeature) {
					view.IsRecursiveViewDisabled = true;
					channelIds.Add(Id);
					break;
				}

				// This collects leaf feed ids and ORs in the keyword expressions of every filter
				// beneath this channel.
				TraverseChildrenForFilter(keywords, channelIds, row);
				// When feeds exist below, only their ids are used and the collected keywords are
				// dropped. When neither feeds nor keywords exist, the expression FALSE matches
				// nothing.
				if (channelIds.Count > 0) {
					// フォルダの下層に絞り込み可能な項目があるので、キーワード検索をしない
					keywords.Length = 0;
				} else if (keywords.Length == 0) {
					// 下に絞り込むチャンネルもないので、取得できない
					channelIds.Clear();
					keywords.Append("FALSE");
				} else {
					// この後キーワードの segment カラムを検索することになるので、
					// この先祖までのキーワード絞り込みを逆順で追加する
					row = row.ChannelRowParent;
					for (; row.ChannelRowParent != null; row = row.ChannelRowParent) {
						TraverseChildrenForFilter(null, channelIds, row);
						if (channelIds.Count > 0) {
							keywords.Insert(0, "(");
							keywords.Append(")");
							break;		// 再帰比較しているこのループを抜ける
						}
					}
				}
				break;
			}

			// Whatever the branch produced goes to the view: the collected ids, and the
			// expression, which is empty when none was built.
			view.ChannelIds = (int[])channelIds.ToArray(typeof(int));
			view.FilterAnd = keywords.ToString();
		}

		//============================================================================================
		/// <summary>
		/// 指定したチャンネルを調べて、フィルタの対象になる核となる条件式を取得します
		/// </summary>
		//============================================================================================
		private static void TraverseChildrenForFilter(StringBuilder filter, ArrayList channels, NewsDataSet.ChannelRow row)
		{
			// Unknown types throw NotSupportedException. Every case eventually descends into the
			// children through the Folder case.
			switch ((ChannelType)row.ChannelType) {
			default:
				// 理論上はこちらにこない
				throw new NotSupportedException(((ChannelType)row.ChannelType).ToString() + " not listed in switch");

			// With a builder given, each filter's expression is ORed in before its children are
			// visited. With null, filters only pass the walk down.
			case ChannelType.Filter:
				if (filter == null) {
					goto case ChannelType.Folder;
				}
				AppendKeywordFilter(filter, row, false);
				goto case ChannelType.Folder;

			// A feed with children contributes only its descendants. A feed without children
			// contributes its own id.
			case ChannelType.Uri:
			case ChannelType.Subscribe:
				NewsDataSet.ChannelRow[] children = row.GetChannelRows();
				if (children.Length > 0) {
					// 子を持つ場合は自身を加えず、子を探索する
					goto case ChannelType.Folder;
				}
				channels.Add(row.ChannelId);
				goto case ChannelType.Folder;

			// An Error channel always contributes its own id, whether or not it has children.
			case ChannelType.Error:
				channels.Add(row.ChannelId);
				goto case ChannelType.Folder;

			case ChannelType.Folder:
				foreach (NewsDataSet.ChannelRow childRow in row.GetChannelRows()) {
					TraverseChildrenForFilter(filter, channels, childRow);
				}
				break;
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定したフィルター文字列に ChannelId による検索を追加します
		/// </summary>
		//============================================================================================
		public static void AppendChannelId(StringBuilder filter, IList channels, bool noInClause)
		{
			// An empty list appends nothing, not even the AND joiner.
			int count = channels.Count;
			if (count == 0) {
				return;
			}
			if (filter.Length > 0) {
				filter.Append(" AND ");
			}
			// For ids 1 and 2, noInClause gives "(ChannelId=1 OR ChannelId=2)", and otherwise
			// "ChannelId IN (1,2)". An existing filter is joined with " AND " first. In the IN
			// form each element is cast to int, so any element that is not an int throws
			// InvalidCastException.
			if (noInClause) {
				string	op = "(";
				for (int i = 0; i < count; ++i) {
					filter.Append(op);
					filter.Append("ChannelId=");
					filter.Append(channels[i]);
					op = " OR ";
				}
				filter.Append(")");
			} else {
				string	seps = "ChannelId IN (";
				foreach (int ch in channels) {
					filter.Append(seps);
					filter.Append(ch.ToString());
					seps = ",";
				}
				filter.Append(")");
			}
		}

		//============================================================================================
		/// <summary>
		/// 指定したフィルター文字列にキーワードによる検索を追加します
		/// </summary>
		//============================================================================================
		private static void AppendKeywordFilter(StringBuilder filter, NewsDataSet.ChannelRow row, bool fAnd)
		{
			// Non-filter rows are rejected. The cached Channel is then used so its FilterCriteria
			// carries over between calls.
			if (row.ChannelType != (int)ChannelType.Filter) {
				throw new ArgumentException("Row is not a filter");
			}

			Channel ch = FromChannelRow(row);
			ch.AppendKeywordFilter(filter, fAnd);
		}

		//============================================================================================
		/// <summary>
		/// このインスタンスのチャンネルを条件にして、フィルター式を生成します
		/// </summary>
		//============================================================================================
		private void AppendKeywordFilter(StringBuilder filter, bool fAnd)
		{
			// The criteria object is created on first use and kept on this instance. Its text is
			// reset from the current Name on each call, so a renamed filter takes effect at once.
			FilterCriteria fc = FilterCriteria;
			if (fc == null) {
				FilterCriteria = fc = new FilterCriteria();
			}
			fc.Text = Name;

			string f = fc.Expression;
			// An empty expression adds nothing, so a filter with no usable keyword does not narrow
			// the result.
			if (f.Length == 0) {
				return;
			}

			// The first expression has no joiner. Later ones are joined with AND when fAnd is
			// true, and with OR otherwise.
			if (filter.Length > 0) {
				filter.Append(fAnd ? " AND" : " OR");
			}
			filter.Append(f);
		}

		//============================================================================================
		/// <summary>
		/// キーワード フィルタの条件
		/// </summary>
		//============================================================================================
		FilterCriteria FilterCriteria;

		//============================================================================================
		/// <summary>
		/// チャンネルの設定を HTML 形式でストリームに出力します
		/// </summary>
		//============================================================================================
		public void WriteHtml(TextWriter writer, bool fDetail, bool fProtocolUrl)
		{
			// The header row is always written. When an image row exists, the image is floated
			// right, wrapped in a link only when a link is stored, and given alt text only when a
			// title exists. Every attribute is encoded.
			writer.Write("<table border=0 width='100%' bgcolor='#C0C0C0'><tr><td>");

			string imageUrl;
			string imageLink;
			string imageTitle;

			NewsDataSet.ImageRow[] images = ChannelRow.GetImageRows();
			if (images.Length != 0) {
				NewsDataSet.ImageRow image = images[0];
				imageUrl = image.url;
				imageLink = image.IslinkNull() ? null : image.link;
				imageTitle = image.IstitleNull() ? null : image.title;

				if (imageLink != null) {
					writer.Write("<a href='");
					writer.Write(HttpUtility.HtmlAttributeEncode(imageLink));
					writer.Write("'>");
				}

				writer.Write("<img src='");
				writer.Write(HttpUtility.HtmlAttributeEncode(imageUrl));
				if (imageTitle != null) {
					writer.Write("' alt='");
					writer.Write(HttpUtility.HtmlAttributeEncode(imageTitle));
				}
				writer.Write("' align=right border=0>");

				if (imageLink != null) {
					writer.Write("</a>");
				}
			}

			// The name is linked as WriteNameHtml decides. An XML link to the Url is added only
			// for channels with a URI.
			WriteNameHtml(writer, fProtocolUrl);
			if (HasUri) {
				writer.Write(" <font size='-2'>[<a href='");
				writer.Write(HttpUtility.HtmlAttributeEncode(Url));
				writer.WriteLine("'>XML</a>]</font>");
			}
			writer.Write("</td></tr></table>");

			// Without detail, only the header table is written.
			if (!fDetail) {
				return;
			}

			writer.Write("<table cellpadding=2><tr><td>");
			NewsDataSet.ChannelRow row = ChannelRow;
			// The last-modified time comes from the fetch validators. The description goes through
			// NewsItem.RemoveScript and is not HTML-encoded, so it renders as markup.
			if (!row.IsLastModifiedNull()) {
				writer.Write("<br>最終変更時刻 : ");
				writer.Write(NewsItem.ToString(row.LastModified));
			}
			if (!row.IsdescriptionNull()) {
				writer.Write("<br>");
				writer.Write(NewsItem.RemoveScript(row.description));
			}
			writer.Write("</td></tr></table>");
		}

		//============================================================================================
		/// <summary>
		/// 直下のチャンネルの表示名を WebBrowser に表示するための形式で出力します。
		/// </summary>
		//============================================================================================
		private void WriteNameHtml(TextWriter writer, bool fProtocolUrl)
		{
			WriteNameHtml(writer, ChannelRow, fProtocolUrl);
		}

		//============================================================================================
		/// <summary>
		/// 指定した行に対応するチャンネルの表示名を WebBrowser に表示するための形式で出力します。
		/// </summary>
		//============================================================================================
		static public void WriteNameHtml(TextWriter writer, NewsDataSet.ChannelRow row, bool fProtocolUrl) {
			// A protocol URL is always present. The HTML URL can be null, and then the name is
			// written as plain encoded text without a link.
			string link = fProtocolUrl ? GetProtocolUrl(row) : GetHtmlUrl(row);
			if (link != null) {
				writer.Write("<a href='");
				writer.Write(HttpUtility.HtmlAttributeEncode(link));
				writer.Write("'>");
			}

			writer.Write(HttpUtility.HtmlEncode(GetName(row)));

			if (link != null) {
				writer.Write("</a>");
			}
		}

		//============================================================================================
		/// <summary>
		/// HTML に変換するときの要素名一覧
		/// </summary>
		//============================================================================================
		static private string[] ItemElementNames = new string[] {
			"title", "link", "description",
		};

		//============================================================================================
		/// <summary>
		/// チャンネルが持つフラグ
		/// </summary>
		//============================================================================================
		/// <summary>
		/// The update state of a channel (UpdateState column).
		/// </summary>
		public enum State {
			/// <summary>
			/// Only None has an explicit value, so UpdateReady is 1 and Updating is 2.
			/// </summary>
			None = 0,
			UpdateReady,
			Updating,
		}

		/// <summary>
		/// The flags occupy bits 12 to 15, since 4096 equals 1&lt;&lt;12. They are stored together
		/// in the int Flags column. GetFlag treats any shared bit as a match.
		/// </summary>
		[Flags]
		public enum Flags {
			None           = 0,
			AutoMarkRead   = 4096,
			Offline        = 1<<13,
			AutoDiscovery  = 1<<14,
			Imported       = 1<<15,
		}
	}
}
