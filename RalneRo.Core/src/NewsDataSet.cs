/*
 * Defines the typed data set behind News: four tables of channels, items, images and user
 * settings, built column by column in code, and three relations that tie child channels, items and
 * images to a channel through ChannelId. Each table overrides NewRowFromBuilder and GetRowType, so
 * its rows come out as the nested row class. Each row class reads and writes through the column
 * fields cached on its table. The shared helpers AddColumn and AddKey set the null rules, the int
 * defaults and the auto-numbered primary keys.
 */
using System;
using System.Data;

namespace RalneRo.Core
{
	/// <summary>
	/// The typed data set of the news data: channels (folders, sources, filters and the log
	/// folder) in a tree, their news items and images, and the one row of user settings.
	/// </summary>
	public class NewsDataSet : DataSet
	{
		private ChannelDataTable _channel;
		private NewsDataTable _news;
		private ImageDataTable _image;
		private UserDataTable _user;

		/// <summary>
		/// Table and column names become the XML element names that News.Load and News.Save read
		/// and write with IgnoreSchema, so renaming one leaves the data in older files unread.
		/// </summary>
		public NewsDataSet()
		{
			DataSetName = "NewsDataSet";
			Tables.Add(_channel = new ChannelDataTable());
			Tables.Add(_news = new NewsDataTable());
			Tables.Add(_image = new ImageDataTable());
			Tables.Add(_user = new UserDataTable());
			// Relations.Add also puts foreign keys on the child columns: a ParentId or ChannelId
			// must name an existing channel or be null, and deleting a channel cascades to its
			// subchannels, items and images. A row with no parent is top level, and RootChannel in
			// News takes the first such row as the root.
			_channel.ParentRelation = Relations.Add("ChannelChannel", _channel.ChannelIdColumn, _channel.ParentIdColumn);
			_channel.NewsRelation = Relations.Add("ChannelNews", _channel.ChannelIdColumn, _news.ChannelIdColumn);
			_channel.ImageRelation = Relations.Add("ChannelImage", _channel.ChannelIdColumn, _image.ChannelIdColumn);
		}

		public ChannelDataTable Channel { get { return _channel; } }
		public NewsDataTable News { get { return _news; } }
		public ImageDataTable Image { get { return _image; } }
		public UserDataTable User { get { return _user; } }

		/// <summary>
		/// Non-null int columns get 0 as their default, so a new row passes the null check without
		/// being set. Other non-null types, such as ChannelType (byte), the item date (DateTime)
		/// and the image url, get no default, so they must be assigned before the row is added.
		/// </summary>
		private static DataColumn AddColumn(DataTable table, string name, Type type, bool fAllowNull)
		{
			DataColumn column = table.Columns.Add(name, type);
			column.AllowDBNull = fAllowNull;
			if (!fAllowNull && type == typeof(int))
				column.DefaultValue = 0;
			return column;
		}

		/// <summary>
		/// Makes the auto-numbered primary key that the FindBy... methods look up through
		/// Rows.Find.
		/// </summary>
		private static DataColumn AddKey(DataTable table, string name)
		{
			DataColumn column = AddColumn(table, name, typeof(int), false);
			// AutoIncrement refuses a column that has a default value, so the 0 that AddColumn
			// just set is cleared first.
			column.DefaultValue = DBNull.Value;
			column.AutoIncrement = true;
			// With a seed of 1 and the step left at 1, the first new row gets 1 and the next gets
			// 2. The counter never hands out 0, which FindChannel(string) and FindNewsRow(string)
			// in News treat as no id.
			column.AutoIncrementSeed = 1;
			table.PrimaryKey = new DataColumn[] { column };
			return column;
		}

		/// <summary>
		/// The nullable string setters call this, so assigning null stores DBNull, which the
		/// Is...Null methods then report.
		/// </summary>
		private static object ToDb(object value)
		{
			return value ?? DBNull.Value;
		}

		#region Channel
		public class ChannelDataTable : DataTable
		{
			public readonly DataColumn ChannelIdColumn, ParentIdColumn, ChannelTypeColumn, FlagsColumn, NameColumn,
				titleColumn, linkColumn, descriptionColumn, UrlColumn, SourceIdColumn, ETagColumn,
				LastModifiedColumn, UpdateStateColumn;
			/// <summary>
			/// Set only by the NewsDataSet constructor. ChannelRowParent and the GetChannelRows,
			/// GetNewsRows and GetImageRows methods pass them on, so a table used outside a
			/// NewsDataSet has them null.
			/// </summary>
			internal DataRelation ParentRelation, NewsRelation, ImageRelation;

			public ChannelDataTable() : base("Channel")
			{
				ChannelIdColumn = AddKey(this, "ChannelId");
				ParentIdColumn = AddColumn(this, "ParentId", typeof(int), true);
				ChannelTypeColumn = AddColumn(this, "ChannelType", typeof(byte), false);
				FlagsColumn = AddColumn(this, "Flags", typeof(int), false);
				NameColumn = AddColumn(this, "Name", typeof(string), true);
				titleColumn = AddColumn(this, "title", typeof(string), true);
				linkColumn = AddColumn(this, "link", typeof(string), true);
				descriptionColumn = AddColumn(this, "description", typeof(string), true);
				UrlColumn = AddColumn(this, "Url", typeof(string), true);
				SourceIdColumn = AddColumn(this, "SourceId", typeof(string), true);
				ETagColumn = AddColumn(this, "ETag", typeof(string), true);
				LastModifiedColumn = AddColumn(this, "LastModified", typeof(DateTime), true);
				// News.OnLoaded sets UpdateState back to null on every channel after each load.
				UpdateStateColumn = AddColumn(this, "UpdateState", typeof(int), true);
			}

			/// <summary>
			/// Rows.Count includes rows marked deleted until changes are accepted; News.OnLoaded
			/// takes a count of 0 to mean new data.
			/// </summary>
			public int Count { get { return Rows.Count; } }
			public ChannelRow NewChannelRow() { return (ChannelRow)NewRow(); }
			public void AddChannelRow(ChannelRow row) { Rows.Add(row); }
			/// <summary>
			/// Returns null when no row has that id.
			/// </summary>
			public ChannelRow FindByChannelId(int channelId) { return (ChannelRow)Rows.Find(channelId); }
			/// <summary>
			/// GetRowType makes the arrays the table builds, such as those from GetChildRows, typed
			/// ChannelRow[], which the casts in GetChannelRows need; NewRowFromBuilder makes NewRow
			/// create a ChannelRow.
			/// </summary>
			protected override Type GetRowType() { return typeof(ChannelRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ChannelRow(builder); }
		}

		public class ChannelRow : DataRow
		{
			private readonly ChannelDataTable t;
			/// <summary>
			/// Caches the typed table so each property reaches its column field without a lookup by
			/// name.
			/// </summary>
			internal ChannelRow(DataRowBuilder builder) : base(builder) { t = (ChannelDataTable)Table; }

			public int ChannelId { get { return (int)this[t.ChannelIdColumn]; } set { this[t.ChannelIdColumn] = value; } }
			public byte ChannelType { get { return (byte)this[t.ChannelTypeColumn]; } set { this[t.ChannelTypeColumn] = value; } }
			public int Flags { get { return (int)this[t.FlagsColumn]; } set { this[t.FlagsColumn] = value; } }
			/// <summary>
			/// The getters cast the stored value, so reading a null string column throws
			/// InvalidCastException; check its Is...Null method first.
			/// </summary>
			public string Name { get { return (string)this[t.NameColumn]; } set { this[t.NameColumn] = ToDb(value); } }
			public string title { get { return (string)this[t.titleColumn]; } set { this[t.titleColumn] = ToDb(value); } }
			public string link { get { return (string)this[t.linkColumn]; } set { this[t.linkColumn] = ToDb(value); } }
			public string description { get { return (string)this[t.descriptionColumn]; } set { this[t.descriptionColumn] = ToDb(value); } }
			public string Url { get { return (string)this[t.UrlColumn]; } set { this[t.UrlColumn] = ToDb(value); } }
			public string SourceId { get { return (string)this[t.SourceIdColumn]; } set { this[t.SourceIdColumn] = ToDb(value); } }
			public string ETag { get { return (string)this[t.ETagColumn]; } set { this[t.ETagColumn] = ToDb(value); } }
			/// <summary>
			/// Value-type getters unbox directly, so a null LastModified or UpdateState throws;
			/// test IsLastModifiedNull or IsUpdateStateNull before reading.
			/// </summary>
			public DateTime LastModified { get { return (DateTime)this[t.LastModifiedColumn]; } set { this[t.LastModifiedColumn] = value; } }
			public int UpdateState { get { return (int)this[t.UpdateStateColumn]; } set { this[t.UpdateStateColumn] = value; } }

			public bool IsNameNull() { return IsNull(t.NameColumn); }
			public bool IstitleNull() { return IsNull(t.titleColumn); }
			public bool IslinkNull() { return IsNull(t.linkColumn); }
			public void SetlinkNull() { this[t.linkColumn] = DBNull.Value; }
			public bool IsdescriptionNull() { return IsNull(t.descriptionColumn); }
			public bool IsUrlNull() { return IsNull(t.UrlColumn); }
			public bool IsSourceIdNull() { return IsNull(t.SourceIdColumn); }
			public bool IsETagNull() { return IsNull(t.ETagColumn); }
			public void SetETagNull() { this[t.ETagColumn] = DBNull.Value; }
			public bool IsLastModifiedNull() { return IsNull(t.LastModifiedColumn); }
			public void SetLastModifiedNull() { this[t.LastModifiedColumn] = DBNull.Value; }
			public bool IsUpdateStateNull() { return IsNull(t.UpdateStateColumn); }
			public void SetUpdateStateNull() { this[t.UpdateStateColumn] = DBNull.Value; }

			/// <summary>
			/// Returns null for a top-level row. Setting a parent copies its ChannelId into
			/// ParentId, and setting null clears ParentId.
			/// </summary>
			public ChannelRow ChannelRowParent
			{
				get { return (ChannelRow)GetParentRow(t.ParentRelation); }
				set { SetParentRow(value, t.ParentRelation); }
			}

			public ChannelRow[] GetChannelRows() { return (ChannelRow[])GetChildRows(t.ParentRelation); }
			public NewsRow[] GetNewsRows() { return (NewsRow[])GetChildRows(t.NewsRelation); }
			public ImageRow[] GetImageRows() { return (ImageRow[])GetChildRows(t.ImageRelation); }
		}
		#endregion

		#region News
		public class NewsDataTable : DataTable
		{
			public readonly DataColumn ItemIdColumn, ChannelIdColumn, titleColumn, linkColumn, descriptionColumn,
				creatorColumn, subjectColumn, dateColumn, FlagsColumn, StateColumn;

			public NewsDataTable() : base("News")
			{
				ItemIdColumn = AddKey(this, "ItemId");
				ChannelIdColumn = AddColumn(this, "ChannelId", typeof(int), true);
				titleColumn = AddColumn(this, "title", typeof(string), true);
				linkColumn = AddColumn(this, "link", typeof(string), true);
				descriptionColumn = AddColumn(this, "description", typeof(string), true);
				creatorColumn = AddColumn(this, "creator", typeof(string), true);
				subjectColumn = AddColumn(this, "subject", typeof(string), true);
				// The date column has no default and allows no null, so each new item must be
				// dated before AddNewsRow. AddLogItem in News dates its items in UTC through
				// FromLocalTime.
				dateColumn = AddColumn(this, "date", typeof(DateTime), false);
				// Flags allows null but defaults to 0, so a new item starts with no flags set. The
				// Flags getter still throws on a null, which News.SetFlags avoids by counting null
				// as 0.
				FlagsColumn = AddColumn(this, "Flags", typeof(int), true);
				FlagsColumn.DefaultValue = 0;
				StateColumn = AddColumn(this, "State", typeof(int), true);
			}

			public int Count { get { return Rows.Count; } }
			public NewsRow NewNewsRow() { return (NewsRow)NewRow(); }
			public void AddNewsRow(NewsRow row) { Rows.Add(row); }
			public NewsRow FindByItemId(int itemId) { return (NewsRow)Rows.Find(itemId); }
			protected override Type GetRowType() { return typeof(NewsRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new NewsRow(builder); }
		}

		public class NewsRow : DataRow
		{
			private readonly NewsDataTable t;
			internal NewsRow(DataRowBuilder builder) : base(builder) { t = (NewsDataTable)Table; }

			public int ItemId { get { return (int)this[t.ItemIdColumn]; } set { this[t.ItemIdColumn] = value; } }
			public int ChannelId { get { return (int)this[t.ChannelIdColumn]; } set { this[t.ChannelIdColumn] = value; } }
			public string title { get { return (string)this[t.titleColumn]; } set { this[t.titleColumn] = ToDb(value); } }
			public string link { get { return (string)this[t.linkColumn]; } set { this[t.linkColumn] = ToDb(value); } }
			public string description { get { return (string)this[t.descriptionColumn]; } set { this[t.descriptionColumn] = ToDb(value); } }
			public string creator { get { return (string)this[t.creatorColumn]; } set { this[t.creatorColumn] = ToDb(value); } }
			public string subject { get { return (string)this[t.subjectColumn]; } set { this[t.subjectColumn] = ToDb(value); } }
			public DateTime date { get { return (DateTime)this[t.dateColumn]; } set { this[t.dateColumn] = value; } }
			public int Flags { get { return (int)this[t.FlagsColumn]; } set { this[t.FlagsColumn] = value; } }
			public int State { get { return (int)this[t.StateColumn]; } set { this[t.StateColumn] = value; } }

			public bool IsChannelIdNull() { return IsNull(t.ChannelIdColumn); }
			public bool IstitleNull() { return IsNull(t.titleColumn); }
			public bool IslinkNull() { return IsNull(t.linkColumn); }
			public bool IsdescriptionNull() { return IsNull(t.descriptionColumn); }
			public bool IscreatorNull() { return IsNull(t.creatorColumn); }
			public bool IssubjectNull() { return IsNull(t.subjectColumn); }
			public bool IsFlagsNull() { return IsNull(t.FlagsColumn); }
			public bool IsStateNull() { return IsNull(t.StateColumn); }

			/// <summary>
			/// Looks up the relation by the name "ChannelNews" from the NewsDataSet constructor, so
			/// the two strings must stay equal. The getter returns null when ChannelId is null.
			/// </summary>
			public ChannelRow ChannelRow
			{
				get { return (ChannelRow)GetParentRow("ChannelNews"); }
				set { SetParentRow(value, Table.DataSet.Relations["ChannelNews"]); }
			}
		}
		#endregion

		#region Image
		/// <summary>
		/// The image table has no primary key and no FindBy lookup; its rows are reached through
		/// ChannelRow.GetImageRows.
		/// </summary>
		public class ImageDataTable : DataTable
		{
			public readonly DataColumn ChannelIdColumn, urlColumn, titleColumn, linkColumn;

			public ImageDataTable() : base("Image")
			{
				ChannelIdColumn = AddColumn(this, "ChannelId", typeof(int), true);
				// url allows no null and has no default, so it must be set before AddImageRow. Its
				// setter, unlike those of the nullable strings, stores the value without ToDb.
				urlColumn = AddColumn(this, "url", typeof(string), false);
				titleColumn = AddColumn(this, "title", typeof(string), true);
				linkColumn = AddColumn(this, "link", typeof(string), true);
			}

			public ImageRow NewImageRow() { return (ImageRow)NewRow(); }
			public void AddImageRow(ImageRow row) { Rows.Add(row); }
			protected override Type GetRowType() { return typeof(ImageRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ImageRow(builder); }
		}

		public class ImageRow : DataRow
		{
			private readonly ImageDataTable t;
			internal ImageRow(DataRowBuilder builder) : base(builder) { t = (ImageDataTable)Table; }

			public string url { get { return (string)this[t.urlColumn]; } set { this[t.urlColumn] = value; } }
			public string title { get { return (string)this[t.titleColumn]; } set { this[t.titleColumn] = ToDb(value); } }
			public string link { get { return (string)this[t.linkColumn]; } set { this[t.linkColumn] = ToDb(value); } }
			public bool IstitleNull() { return IsNull(t.titleColumn); }
			public bool IslinkNull() { return IsNull(t.linkColumn); }

			public ChannelRow ChannelRow
			{
				// Like NewsRow.ChannelRow, relies on the relation name "ChannelImage" from the
				// NewsDataSet constructor.
				get { return (ChannelRow)GetParentRow("ChannelImage"); }
				set { SetParentRow(value, Table.DataSet.Relations["ChannelImage"]); }
			}
		}
		#endregion

		#region User
		/// <summary>
		/// Holds the user settings, which the data set's summary describes as one row.
		/// News.UserOptions attaches to this data set after each load.
		/// </summary>
		public class UserDataTable : DataTable
		{
			public readonly DataColumn FlagsColumn, VersionColumn, RefreshIntervalColumn, MarkReadIntervalColumn,
				WebViewMaxItemsColumn, Pop3PortColumn, ViewWithinColumn;

			public UserDataTable() : base("User")
			{
				// Flags and ViewWithin allow no null and start at 0. The other settings may be
				// null, and their getters throw when they are, so check their Is...Null methods
				// first.
				FlagsColumn = AddColumn(this, "Flags", typeof(int), false);
				VersionColumn = AddColumn(this, "Version", typeof(int), true);
				RefreshIntervalColumn = AddColumn(this, "RefreshInterval", typeof(int), true);
				MarkReadIntervalColumn = AddColumn(this, "MarkReadInterval", typeof(int), true);
				WebViewMaxItemsColumn = AddColumn(this, "WebViewMaxItems", typeof(int), true);
				Pop3PortColumn = AddColumn(this, "Pop3Port", typeof(int), true);
				ViewWithinColumn = AddColumn(this, "ViewWithin", typeof(int), false);
			}

			public int Count { get { return Rows.Count; } }
			/// <summary>
			/// Reads Rows[index] directly, so an index at or beyond Count throws.
			/// </summary>
			public UserRow this[int index] { get { return (UserRow)Rows[index]; } }
			public UserRow NewUserRow() { return (UserRow)NewRow(); }
			public void AddUserRow(UserRow row) { Rows.Add(row); }
			protected override Type GetRowType() { return typeof(UserRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UserRow(builder); }
		}

		public class UserRow : DataRow
		{
			private readonly UserDataTable t;
			internal UserRow(DataRowBuilder builder) : base(builder) { t = (UserDataTable)Table; }

			public int Flags { get { return (int)this[t.FlagsColumn]; } set { this[t.FlagsColumn] = value; } }
			public int Version { get { return (int)this[t.VersionColumn]; } set { this[t.VersionColumn] = value; } }
			public int RefreshInterval { get { return (int)this[t.RefreshIntervalColumn]; } set { this[t.RefreshIntervalColumn] = value; } }
			public int MarkReadInterval { get { return (int)this[t.MarkReadIntervalColumn]; } set { this[t.MarkReadIntervalColumn] = value; } }
			public int WebViewMaxItems { get { return (int)this[t.WebViewMaxItemsColumn]; } set { this[t.WebViewMaxItemsColumn] = value; } }
			public int Pop3Port { get { return (int)this[t.Pop3PortColumn]; } set { this[t.Pop3PortColumn] = value; } }
			public int ViewWithin { get { return (int)this[t.ViewWithinColumn]; } set { this[t.ViewWithinColumn] = value; } }

			public bool IsVersionNull() { return IsNull(t.VersionColumn); }
			public bool IsRefreshIntervalNull() { return IsNull(t.RefreshIntervalColumn); }
			public bool IsMarkReadIntervalNull() { return IsNull(t.MarkReadIntervalColumn); }
			public bool IsWebViewMaxItemsNull() { return IsNull(t.WebViewMaxItemsColumn); }
			public void SetWebViewMaxItemsNull() { this[t.WebViewMaxItemsColumn] = DBNull.Value; }
			public bool IsPop3PortNull() { return IsNull(t.Pop3PortColumn); }
			public void SetPop3PortNull() { this[t.Pop3PortColumn] = DBNull.Value; }
		}
		#endregion
	}
}
