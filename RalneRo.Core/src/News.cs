using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using Solveto.Data;
using Solveto.IO;
using Solveto.Web.Mail;

namespace RalneRo.Core
{
	/// <summary>
	/// The news data of one user: the channel tree, the items, the user settings, and the
	/// services around them (the lock, the updater, the shared view, the log folder, the file).
	/// </summary>
	public class News : NewsDataSet, IMessageStoreFactory
	{
		public readonly DataLock DataLock = new DataLock();
		public readonly User UserOptions = new User();
		public readonly NewsUpdater Updater;
		public readonly NewsItemView NewsItemView;
		/// <summary>
		/// Holds each channel row's Channel object; hidden, so never written to the file.
		/// </summary>
		public readonly DataColumn ChannelObjectColumn;
		private readonly DataHashIndex LinkIndex;

		/// <summary>
		/// The data file; null makes Save do nothing.
		/// </summary>
		public string CurrentFile = DefaultFile;

		public News()
		{
			ChannelObjectColumn = Channel.Columns.Add("ChannelObject", typeof(object));
			ChannelObjectColumn.ColumnMapping = MappingType.Hidden;
			LinkIndex = new DataHashIndex(News.linkColumn, false, DataIndexUpdateMode.Auto);
			Updater = new NewsUpdater(this);
			NewsItemView = new NewsItemView(this);
			NewsItemView.Sort = "date DESC";
			OnLoaded();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (Pop3Server != null)
					Pop3Server.Dispose();
				Updater.Dispose();
			}
			base.Dispose(disposing);
		}

		#region File
		private static string DefaultFile
		{
			get
			{
				string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ObvaDex.Application2.NeutralCompanyName);
				return Path.Combine(Path.Combine(folder, ObvaDex.Application2.ProductName), "News.xml");
			}
		}

		/// <summary>
		/// The backup that each save keeps of the file before it (TransactionalFileStream).
		/// </summary>
		public string BackupPath
		{
			get
			{
				string path = CurrentFile != null ? CurrentFile : DefaultFile;
				return Path.ChangeExtension(path, ".1" + Path.GetExtension(path));
			}
		}

		public void Load()
		{
			Load(CurrentFile != null ? CurrentFile : DefaultFile);
		}

		/// <summary>
		/// Throws FileNotFoundException or DirectoryNotFoundException when there is no file; the
		/// data is then new, as it is when the file cannot be read. The rows read are not accepted,
		/// so a deleted row ends detached, as a row added since does.
		/// </summary>
		public void Load(string path)
		{
			using (DataLock.AcquireWriterLock())
			{
				Clear();
				EnforceConstraints = false;
				try
				{
					ReadXml(path, XmlReadMode.IgnoreSchema);
				}
				catch
				{
					Clear();
					throw;
				}
				finally
				{
					EnforceConstraints = true;
					OnLoaded();
				}
			}
		}

		private void OnLoaded()
		{
			LinkIndex.Update();
			foreach (ChannelRow row in Channel.Rows)
				if (!row.IsUpdateStateNull())
					row.SetUpdateStateNull();
			_RootChannel = null;
			_ErrorChannel = null;
			UserOptions.Attach(this);
			// The root and the log folder exist from the start; new data also lists the edition's
			// standard list.
			bool fNew = Channel.Rows.Count == 0;
			_ = ErrorChannel;
			if (fNew)
				RootChannel.AddChild("標準リスト", new Uri(ProductInfo.OpmlUrl), true);
			UserOptions.Load();
		}

		public void Save()
		{
			if (CurrentFile == null)
				return;
			using (DataLock.AcquireWriterLock())
			{
				UserOptions.Save();
				TransactionalFileStream stm = new TransactionalFileStream(CurrentFile);
				try
				{
					WriteXml(stm, XmlWriteMode.IgnoreSchema);
				}
				catch
				{
					stm.Rollback();
					throw;
				}
				stm.Commit();
			}
		}
		#endregion

		#region Channels
		private RalneRo.Core.Channel _RootChannel;
		public RalneRo.Core.Channel RootChannel
		{
			get
			{
				if (_RootChannel == null)
				{
					foreach (ChannelRow row in Channel.Rows)
						if (row.RowState != DataRowState.Deleted && row.ChannelRowParent == null)
							return _RootChannel = RalneRo.Core.Channel.FromChannelRow(row);
					_RootChannel = RalneRo.Core.Channel.AddChild(Channel, ChannelType.Folder, null, null, null);
				}
				return _RootChannel;
			}
		}

		private RalneRo.Core.Channel _ErrorChannel;
		/// <summary>
		/// The log folder, a child of the root.
		/// </summary>
		public RalneRo.Core.Channel ErrorChannel
		{
			get
			{
				if (_ErrorChannel == null)
				{
					RalneRo.Core.Channel root = RootChannel;
					foreach (RalneRo.Core.Channel child in root.ChildChannels)
						if (child.ChannelType == ChannelType.Error)
							return _ErrorChannel = child;
					_ErrorChannel = root.AddChild(ChannelType.Error, "ログ");
				}
				return _ErrorChannel;
			}
		}

		public RalneRo.Core.Channel FindChannel(int id)
		{
			return RalneRo.Core.Channel.FromChannelRow(Channel.FindByChannelId(id));
		}

		/// <summary>
		/// Finds the channel of a protocol URL ("rssnews://Channel/1").
		/// </summary>
		public RalneRo.Core.Channel FindChannel(string url)
		{
			int id = RalneRo.Core.Channel.IdFromProtocolUrl(url);
			return id == 0 ? null : FindChannel(id);
		}
		#endregion

		#region Items
		/// <summary>
		/// A new item of the channel, not yet added. The table's record storage is shared, so
		/// the row is made under the writer lock.
		/// </summary>
		public NewsRow NewNewsRow(RalneRo.Core.Channel channel)
		{
			using (DataLock.AcquireWriterLock())
			{
				NewsRow row = News.NewNewsRow();
				row.ChannelId = channel.Id;
				return row;
			}
		}

		public void AddNewsRow(NewsRow row)
		{
			using (DataLock.AcquireWriterLock())
				News.AddNewsRow(row);
		}

		public NewsRow FindNewsRow(int id)
		{
			return News.FindByItemId(id);
		}

		/// <summary>
		/// Finds the item of a protocol URL ("rssnews:://Item/1").
		/// </summary>
		public NewsRow FindNewsRow(string url)
		{
			int id = NewsItem.IdFromProtocolUrl(url);
			return id == 0 ? null : FindNewsRow(id);
		}

		/// <summary>
		/// Adds to rows the items whose link is url.
		/// </summary>
		public void FindNewsRowsByUrl(ArrayList rows, string url)
		{
			using (DataLock.AcquireReaderLock())
				LinkIndex.FindRows(rows, url);
		}

		public void DeleteOldItems()
		{
			NewsItem.DeleteIfMoreThan(this, UserOptions.MaxItems);
		}

		/// <summary>
		/// Clears the offline-cached mark of every item, so pages are fetched again.
		/// </summary>
		public void ClearCachedFlagAll()
		{
			bool changed;
			using (DataLock.AcquireWriterLock())
				changed = SetFlags(News.Rows, News.FlagsColumn, 0, (int)NewsItem.Flags.CachedOffline);
			if (changed)
				OnNewsItemChanged();
		}
		#endregion

		#region Events
		public event ChannelChangedEventHandler ChannelChanged;
		public event CancelEventHandler BeforeUpdate;
		public event EventHandler NewsItemChanged;

		private int BatchLevel;
		private ArrayList ChangedChannels = new ArrayList();
		private bool fNewsItemChanged;

		public void BeginBatchChange()
		{
			lock (ChangedChannels)
				BatchLevel++;
		}

		public void EndBatchChange()
		{
			RalneRo.Core.Channel[] channels;
			bool fItems;
			lock (ChangedChannels)
			{
				if (--BatchLevel > 0)
					return;
				channels = (RalneRo.Core.Channel[])ChangedChannels.ToArray(typeof(RalneRo.Core.Channel));
				ChangedChannels.Clear();
				fItems = fNewsItemChanged;
				fNewsItemChanged = false;
			}
			if (channels.Length > 0)
				FireChannelChanged(channels);
			if (fItems)
				OnNewsItemChanged();
		}

		public void OnChannelChanged(RalneRo.Core.Channel channel)
		{
			lock (ChangedChannels)
			{
				if (BatchLevel > 0)
				{
					if (!ChangedChannels.Contains(channel))
						ChangedChannels.Add(channel);
					return;
				}
			}
			FireChannelChanged(new RalneRo.Core.Channel[] { channel });
		}

		private void FireChannelChanged(RalneRo.Core.Channel[] channels)
		{
			foreach (RalneRo.Core.Channel channel in channels)
				NewsItemView.OnChannelChanged(channel);
			if (ChannelChanged != null)
				ChannelChanged(this, new ChannelChangedEventArgs(channels));
		}

		public void OnNewsItemChanged()
		{
			lock (ChangedChannels)
			{
				if (BatchLevel > 0)
				{
					fNewsItemChanged = true;
					return;
				}
			}
			if (NewsItemChanged != null)
				NewsItemChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Returns true when a handler cancelled the update.
		/// </summary>
		public bool OnBeforeUpdate()
		{
			CancelEventArgs e = new CancelEventArgs();
			if (BeforeUpdate != null)
				BeforeUpdate(this, e);
			return e.Cancel;
		}
		#endregion

		#region Log
		public void AddLog(RalneRo.Core.Channel channel, string message)
		{
			AddLog(channel, message, null);
		}

		public void AddLog(RalneRo.Core.Channel channel, string message, string html)
		{
			AddLogItem("ログ", channel, message, html, null);
		}

		public void AddError(RalneRo.Core.Channel channel, string message, Exception ex)
		{
			AddError(channel, message, null, ex);
		}

		public void AddError(RalneRo.Core.Channel channel, string message, string html, Exception ex)
		{
			AddLogItem("エラー", channel, message, html, ex);
		}

		public void AddWarning(RalneRo.Core.Channel channel, string message, Exception ex)
		{
			AddWarning(channel, message, null, ex);
		}

		public void AddWarning(RalneRo.Core.Channel channel, string message, string html, Exception ex)
		{
			AddLogItem("警告", channel, message, html, ex);
		}

		/// <summary>
		/// Adds an item to the log folder; it is read unless the user keeps the log unread.
		/// </summary>
		private void AddLogItem(string kind, RalneRo.Core.Channel channel, string message, string html, Exception ex)
		{
			StringBuilder description = new StringBuilder();
			if (html != null)
				description.Append(html);
			for (; ex != null; ex = ex.InnerException)
			{
				description.Append("<p>");
				description.Append(HttpUtility.HtmlEncode(ex.Message));
				description.Append(" <font size='-2'>(");
				description.Append(HttpUtility.HtmlEncode(ex.GetType().FullName));
				description.Append(")</font></p>");
			}
			using (DataLock.AcquireWriterLock())
			{
				NewsRow row = NewNewsRow(ErrorChannel);
				row.title = message;
				row.subject = kind;
				if (channel != null)
				{
					row.creator = channel.Name;
					if (channel.HasUri)
						row.link = channel.Url;
				}
				if (description.Length > 0)
					row.description = description.ToString();
				row.date = FromLocalTime(DateTime.Now);
				row.Flags = UserOptions.IsLogAsUnread ? 0 : (int)NewsItem.Flags.Read;
				News.AddNewsRow(row);
			}
			OnNewsItemChanged();
		}
		#endregion

		#region Mail
		private Pop3Server Pop3Server;

		/// <summary>
		/// Starts, restarts or stops the POP3 server as the mail options say; the limited
		/// edition has none. The listen address is the setting "Pop3ListenAddress", else the host
		/// name's first address.
		/// </summary>
		public void CheckPop3Server()
		{
			if (!UserOptions.IsMailEnabled || !ProductInfo.IsFullFeature)
			{
				if (Pop3Server != null)
					Pop3Server.Enabled = false;
				return;
			}
			if (Pop3Server == null)
			{
				Pop3Server server = new Pop3Server(this);
				string address = System.Configuration.ConfigurationSettings.AppSettings["Pop3ListenAddress"];
				if (address != null && address.Length > 0)
					server.ListenAddress = System.Net.IPAddress.Parse(address);
				server.ListenException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
				{
					AddError(null, "メールサーバーでエラーが発生しました", e.Exception);
				};
				Pop3Server = server;
			}
			Pop3Server.Port = UserOptions.Pop3Port;
			Pop3Server.Enabled = true;
		}

		/// <summary>
		/// The mailbox of a mail client: the items the mail options choose.
		/// </summary>
		public IMessageStore CreateMessageStore(string userName)
		{
			NewsMessageStore store = new NewsMessageStore(this);
			store.UserName = userName;
			return store;
		}
		#endregion

		#region Static
		public static News GetNews(ChannelRow row)
		{
			return (News)row.Table.DataSet;
		}

		/// <summary>
		/// The News of the first row, or null when there is none.
		/// </summary>
		public static News GetNews(Array rows)
		{
			NewsDataTable table = GetTable(rows);
			return table == null ? null : (News)table.DataSet;
		}

		public static NewsDataTable GetTable(Array rows)
		{
			foreach (DataRow row in rows)
				if (row != null && row.Table is NewsDataTable)
					return (NewsDataTable)row.Table;
			return null;
		}

		public static bool SetFlags(DataRow row, string columnName, int mask, bool fSet)
		{
			return fSet ? SetFlags(row, columnName, mask, 0) : SetFlags(row, columnName, 0, mask);
		}

		public static bool SetFlags(DataRow row, string columnName, int set, int reset)
		{
			return SetFlags(row, row.Table.Columns[columnName], set, reset);
		}

		/// <summary>
		/// Sets the column to (old &amp; ~reset) | set, a null counting as 0; returns whether it
		/// changed.
		/// </summary>
		public static bool SetFlags(DataRow row, DataColumn column, int set, int reset)
		{
			int old = row.IsNull(column) ? 0 : Convert.ToInt32(row[column]);
			int value = (old & ~reset) | set;
			if (value == old)
				return false;
			row[column] = value;
			return true;
		}

		public static bool SetFlags(IEnumerable rows, DataColumn column, int set, int reset)
		{
			bool changed = false;
			foreach (DataRow row in rows)
			{
				if (row == null || (row.RowState & (DataRowState.Deleted | DataRowState.Detached)) != 0)
					continue;
				changed |= SetFlags(row, column, set, reset);
			}
			return changed;
		}

		/// <summary>
		/// Times are stored in UTC.
		/// </summary>
		public static DateTime FromLocalTime(DateTime time)
		{
			return DateTime.SpecifyKind(time.ToUniversalTime(), DateTimeKind.Unspecified);
		}

		public static DateTime ToLocalTime(DateTime time)
		{
			return DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
		}

		public static DateTime ToUniversalTime(DateTime time)
		{
			return DateTime.SpecifyKind(time, DateTimeKind.Utc);
		}
		#endregion
	}
}
