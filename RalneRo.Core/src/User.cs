/*
 * Wraps the single row of the data set's User table and exposes the per-user preferences stored in
 * it. Attach must run first: it binds a News instance and creates the row if the table is empty,
 * and Load and Save throw while no row is bound. Boolean options live as bits of the row's Flags
 * column; Is reads them, and Set writes them through News.SetFlags, raising FlagsChanged when that
 * call returns true. Load upgrades older rows by version number, pushes the view state and time
 * filter into the news item view, and restarts the update timer; Save copies the view state back.
 */
using System;
using Generic = System.Collections.Generic;
using Solveto.Web.Mail;

namespace RalneRo.Core
{
	public class User
	{
		public User ()
		{
		}

		/// <summary>
		/// ニュースの参照を記録する。
		/// </summary>
		public News News;
		/// <summary>
		/// 保存するレコードを記録する。
		/// </summary>
		public NewsDataSet.UserRow UserRow;
		/// <summary>
		/// テーブルを関連づける。
		/// </summary>
		/// <param name="news"></param>
		public void Attach (News news)
		{
			News = news;
			NewsDataSet.UserDataTable table = news.User;
			NewsDataSet.UserRow row;
			// Reuses the first existing row; any further rows are ignored.
			if (table.Count == 0)
			{
				row = table.NewUserRow();
				table.AddUserRow (row);
			}
			else
			{
				row = table[0];
			}
			UserRow = row;
		}

		/// <summary>
		/// 記事の最大表示数。
		/// </summary>
		public int MaxItems
		{
			// 5000 items when full-featured, otherwise 1000.
			get { return ProductInfo.IsFullFeature ? 5000 : 1000; }
		}

		/// <summary>
		/// メールに使用するフラグ。
		/// </summary>
		public bool IsMailUnread
		{
			get { return Is (Flags.MailUnread); }
			set { Set (Flags.MailUnread, value); }
		}
		/// <summary>
		/// メールに使用するフラグ。
		/// </summary>
		public bool IsMailLater
		{
			get { return Is (Flags.MailLater); }
			set { Set (Flags.MailLater, value); }
		}
		/// <summary>
		/// メールが有効であるか。
		/// </summary>
		public bool IsMailEnabled
		{
			get { return IsMailUnread || IsMailLater; }
		}

		/// <summary>
		/// メール時の表示状態。
		/// </summary>
		public NewsItemView.ItemViewStateValues MailItemViewState
		{
			get
			{
				// Both flags are checked first so that the combined state wins over either single
				// one.
				if (IsMailLater && IsMailUnread)
					return NewsItemView.ItemViewStateValues.UnreadOrLater;
				if (IsMailUnread)
					return NewsItemView.ItemViewStateValues.Unread;
				if (IsMailLater)
					return NewsItemView.ItemViewStateValues.Later;
				return NewsItemView.ItemViewStateValues.None;
			}
		}

		public bool IsAutoMarkReadExcept
		{
			get { return Is (Flags.AutoMarkReadExcept); }
			set { Set (Flags.AutoMarkReadExcept, value); }
		}

		public bool IsClearLaterOnOpen
		{
			// The stored bit has inverted meaning, so a cleared Flags column reads as true.
			get { return ! Is (Flags.NotClearLaterOnOpen); }
			set { Set (Flags.NotClearLaterOnOpen, ! value); }
		}

		public bool IsMarkReadOnNextMessage
		{
			get { return Is (Flags.MarkReadAllOnNextMessage); }
			set { Set (Flags.MarkReadAllOnNextMessage, value); }
		}

		public bool IsMarkReadOnNextChannel
		{
			get { return Is (Flags.MarkReadAllOnNextChannel); }
			set { Set (Flags.MarkReadAllOnNextChannel, value); }
		}

		public bool IsListView
		{
			get { return Is (Flags.ListView); }
			set { Set (Flags.ListView, value); }
		}

		public bool IsExternalBrowser
		{
			get { return Is (Flags.ExternalBrowser); }
			set { Set (Flags.ExternalBrowser, value); }
		}

		public bool IsAutoNavigate
		{
			get { return Is (Flags.AutoNavigate); }
			set { Set (Flags.AutoNavigate, value); }
		}

		public bool IsMarkSameUrl
		{
			// The stored bit is inverted as well, so the default is to mark same-URL items.
			get { return ! Is (Flags.DoNotMarkSameUrl); }
			set { Set (Flags.DoNotMarkSameUrl, ! value); }
		}

		[Flags]
		public enum Flags : int
		{
			None = 0,
			/// <summary>
			/// The two low bits hold the item view state; Load and Save copy them to and from the
			/// view.
			/// </summary>
			ViewItemStateMask = 3,
			MailUnread = 64,
			MailLater = 128,
			AutoMarkReadExcept = 256,
			NotClearLaterOnOpen = 512,
			MarkReadAllOnNextMessage = 1024,
			MarkReadAllOnNextChannel = 2048,
			AutoNavigate = 4096,
			DoNotMarkSameUrl = 8192,
			ExternalBrowser = 16384,
			ListView = 32768,
			LogAsUnread = 65536,
		}

		/// <summary>
		/// ファイルバージョン番号。
		/// </summary>
		public int Version
		{
			get
			{
				// A null column reads as 0, which ConvertFileVersion treats as the oldest format.
				return ! UserRow.IsVersionNull() ? UserRow.Version : 0;
			}
			set
			{
				UserRow.Version = value;
			}
		}
		/// <summary>
		/// 自動更新の間隔。
		/// </summary>
		public TimeSpan RefreshInterval
		{
			get
			{
				return ! UserRow.IsRefreshIntervalNull() ?
					TimeSpan.FromMinutes (UserRow.RefreshInterval) :
					TimeSpan.Zero;
			}
			set
			{
				// Truncates to whole minutes, so 90 seconds is stored as 1.
				int val = (int) value.TotalMinutes;
				// An unchanged value returns early and does not restart the timer; a null column
				// is always written.
				if (! UserRow.IsRefreshIntervalNull() && UserRow.RefreshInterval == val)
					return;
				UserRow.RefreshInterval = val;
				News.Updater.EnableTimer (true);
			}
		}
		/// <summary>
		/// 既読にするまでの時間。
		/// </summary>
		public TimeSpan MarkReadInterval
		{
			get
			{
				return ! UserRow.IsMarkReadIntervalNull() ?
					TimeSpan.FromSeconds (UserRow.MarkReadInterval) :
					TimeSpan.Zero;
			}
			set
			{
				// Truncates to whole seconds, so 2.7 seconds is stored as 2.
				int val = (int) value.TotalSeconds;
				if (! UserRow.IsMarkReadIntervalNull() && UserRow.MarkReadInterval == val)
					return;
				UserRow.MarkReadInterval = val;
			}
		}

		public bool IsLogAsUnread
		{
			get { return Is (Flags.LogAsUnread); }
			set { Set (Flags.LogAsUnread, value); }
		}

		public bool Is (Flags flags)
		{
			int mask = (int)flags;
			// Every bit in the mask must be set, so Is(MailUnread | MailLater) is true only when
			// both are set.
			return (UserRow.Flags & mask) == mask;
		}

		public void Set (Flags flags, bool fSet)
		{
			// FlagsChanged fires only when News.SetFlags returns true.
			if (RalneRo.Core.News.SetFlags (UserRow, "Flags", (int) flags, fSet))
				OnFlagsChanged();
		}

		private event EventHandler _FlagsChanged;
		public event EventHandler FlagsChanged
		{
			add { _FlagsChanged += value; }
			remove { _FlagsChanged -= value; }
		}
		private void OnFlagsChanged()
		{
			if (_FlagsChanged != null)
				_FlagsChanged (this, EventArgs.Empty);
		}

		private const int DefaultWebViewMaxItems = 300;
		public int WebViewMaxItems
		{
			// The default is kept as null, so setting 300 clears the column and reads back as 300.
			get { return UserRow.IsWebViewMaxItemsNull () ? DefaultWebViewMaxItems : UserRow.WebViewMaxItems; }
			set
			{
				if (value == DefaultWebViewMaxItems)
					UserRow.SetWebViewMaxItemsNull ();
				else
					UserRow.WebViewMaxItems = value;
			}
		}

		public int Pop3Port
		{
			get { return UserRow.IsPop3PortNull () ? Pop3Server.DefaultPort : UserRow.Pop3Port; }
			set
			{
				// The default port is stored as null, like the web-view default.
				if (value == Pop3Server.DefaultPort)
					UserRow.SetPop3PortNull ();
				else
					UserRow.Pop3Port = value;
			}
		}

		public void Load ()
		{
			News news = News;
			NewsDataSet.UserRow userRow = UserRow;
			if (userRow == null)
				throw new InvalidOperationException ("User.Attach never called");
			// Upgrades run before the flags are read, so defaults added by the upgrade take effect
			// at once.
			ConvertFileVersion();
			Flags flags = (Flags) userRow.Flags;
			NewsItemView view = news.NewsItemView;
			view.ItemViewState = (NewsItemView.ItemViewStateValues ) (flags & Flags.ViewItemStateMask);
			// ViewWithin is stored in whole hours.
			view.FilterTimeSpan =  TimeSpan.FromHours(userRow.ViewWithin);
			view.ApplyFilter();
			news.Updater.EnableTimer (true);
		}

		public void Save()
		{
			News news = News;
			NewsDataSet.UserRow userRow = UserRow;
			if (userRow == null)
				throw new InvalidOperationException ("User.Attach never called");
			NewsItemView view = news.NewsItemView;
			// Keeps only the two low view-state bits before passing them to News.SetFlags with the
			// same mask; FlagsChanged is not raised here.
			int flags = (int) (view.ItemViewState);
			flags &= (int) Flags.ViewItemStateMask;
			RalneRo.Core.News.SetFlags (UserRow, "Flags", flags, (int) Flags.ViewItemStateMask);
			// Fractional hours are truncated.
			userRow.ViewWithin = (int) view.FilterTimeSpan.TotalHours;
		}

		private void ConvertFileVersion ()
		{
			// Cases fall through, so a version-0 row gets every step and ends at 3, a version-2
			// row only gains IsMarkReadOnNextMessage, and versions 3 and up are left as they are.
			// Setting flags here may raise FlagsChanged, and setting RefreshInterval may restart
			// the timer.
			switch (Version)
			{
				case 0:
					IsListView = true;
					IsAutoNavigate = true;
					UserRow.ViewWithin = 0;
					Version = 1;
					goto case 1;
				case 1:
					RefreshInterval = TimeSpan.FromHours(1);
					MarkReadInterval = TimeSpan.FromSeconds (5);
					Version = 2;
					goto case 2;
				case 2:
					IsMarkReadOnNextMessage = true;
					goto case 3;
				case 3:
					Version = 3;
					break;
				default:
					break;
			}
		}
	}
}
