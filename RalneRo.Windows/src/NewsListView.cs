/*
 * Shows the rows of the context's NewsItemView as a details list and keeps the selection in step
 * in both directions. Setting CommandContext subscribes to its DelayedChanged event and fills the
 * list. Later view or item changes rebuild every row, and selection-only changes just reselect
 * rows. A user's selection is written back as SelectedNewsRows, guarded by fUpdating so the list's
 * own changes are not echoed back. Column clicks ask the view to sort, and focus changes set
 * FocusOnList.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Data;
using RalneRo;
using RalneRo.Core;

namespace RalneRo.Windows
{
	/// <summary>
	/// Handler signature for events that carry a command context.
	/// </summary>
	public delegate void CommandContextEventHandler(object sender, CommandContextEventArgs e);

	/// <summary>
	/// Commands the views can raise; the WebView member corresponds to the panel's list or web mode
	/// switch.
	/// </summary>
	public enum CommandType
	{
		FileExit,
		AddFolder,
		AddURI,
		AddFilter,
		Rename,
		Subscribe,
		Unsubscribe,
		UpdateChannel,
		UpdateAllChannels,
		ChannelProperty,
		ExportChannelList,
		ExportOpml,
		ExportSelectedChannelList,
		ExportSelectedOpml,
		SelectAll,
		Delete,
		MarkRead,
		MarkUnread,
		MarkReadAll,
		MarkReadUnselected,
		MarkLater,
		WebView,
		GoChannelTreeView,
		ViewStateAll,
		ViewStateUnread,
		ViewStateLater,
		ViewStateUnreadOrLater,
		ViewDateAll,
		ViewDate1Day,
		ViewDate7Days,
		ViewSortDate,
		ViewSortTitle,
		ViewSortSubject,
		Options,
	}

	/// <summary>
	/// The list of the items that the shared NewsItemView shows: title, date and subject, with
	/// the read and later state as the icon. Its selection is the context's SelectedNewsRows.
	/// </summary>
	public class NewsListView : ListView
	{
		/// <summary>
		/// True while the list changes its own items or selection, so OnSelectedIndexChanged does
		/// not push those changes back into the context.
		/// </summary>
		private bool fUpdating = false;

		public NewsListView()
		{
			View = View.Details;
			FullRowSelect = true;
			HideSelection = false;
			// The column order must match the names array in OnColumnClick: index 0 is title, 1 is
			// date and 2 is subject.
			Columns.Add("件名", 300, HorizontalAlignment.Left);
			Columns.Add("日付", 110, HorizontalAlignment.Left);
			Columns.Add("分類", 100, HorizontalAlignment.Left);
		}

		private CommandContext _CommandContext;
		public CommandContext CommandContext
		{
			get { return _CommandContext; }
			set
			{
				// The handler is removed from the old context first, so a replaced context no
				// longer refreshes this list.
				if (CommandContext != null)
					CommandContext.DelayedChanged -= new CommandContextEventHandler(OnDelayedChanged);
				_CommandContext = value;
				if (CommandContext != null)
				{
					SmallImageList = CommandContext.TreeViewImageList;
					CommandContext.DelayedChanged += new CommandContextEventHandler(OnDelayedChanged);
				}
				// This also runs when value is null, which empties the list.
				RefreshItems();
			}
		}

		private void OnDelayedChanged(object sender, CommandContextEventArgs e)
		{
			if (e.ViewItemChanged || e.NewsItemChanged)
				RefreshItems();
			else if (e.SelectedNewsChanged)
				SelectRows();
		}

		/// <summary>
		/// Fills the list from the view, in its order, and selects the selected rows again.
		/// </summary>
		public void RefreshItems()
		{
			// The flag is set before Items.Clear because clearing a selected list raises selection
			// events.
			fUpdating = true;
			BeginUpdate();
			try
			{
				Items.Clear();
				// Returning here still runs the finally block, so EndUpdate and the flag reset
				// happen, but SelectRows is skipped.
				if (CommandContext == null)
					return;
				News news = CommandContext.News;
				ArrayList items = new ArrayList();
				using (news.DataLock.AcquireReaderLock())
				foreach (DataRowView view in CommandContext.NewsItemView)
				{
					NewsDataSet.NewsRow row = (NewsDataSet.NewsRow)view.Row;
					ListViewItem item = new ListViewItem(new string[] {
						row.IstitleNull() ? "" : row.title,
						NewsItem.ToString(row.date),
						row.IssubjectNull() ? "" : row.subject });
					// Both SelectRows and OnSelectedIndexChanged rely on Tag holding the row.
					item.Tag = row;
					// Later takes priority, so a row that is both later and unread gets
					// ImageMailMulti but is still drawn bold.
					item.ImageIndex = NewsItem.IsLater(row) ? CommandContext.ImageMailMulti
						: NewsItem.IsUnread(row) ? CommandContext.ImageMail : CommandContext.ImageMailOpen;
					if (NewsItem.IsUnread(row))
						item.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
					items.Add(item);
				}
				Items.AddRange((ListViewItem[])items.ToArray(typeof(ListViewItem)));
			}
			finally
			{
				EndUpdate();
				fUpdating = false;
			}
			// This runs after fUpdating is cleared because SelectRows sets and clears the flag
			// itself.
			SelectRows();
		}

		private void SelectRows()
		{
			if (CommandContext == null)
				return;
			Hashtable selected = CommandContext.SelectedNewsIdsAsHashtable;
			fUpdating = true;
			try
			{
				foreach (ListViewItem item in Items)
				{
					// The row in Tag is looked up among the hashtable's values, which is a linear
					// scan for each item.
					bool f = selected.ContainsValue(item.Tag);
					if (item.Selected != f)
						item.Selected = f;
					// Every selected item is scrolled into view in turn, so the last selected one
					// ends up visible.
					if (f)
						item.EnsureVisible();
				}
			}
			finally
			{
				fUpdating = false;
			}
		}

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			base.OnSelectedIndexChanged(e);
			if (fUpdating || CommandContext == null)
				return;
			ArrayList rows = new ArrayList();
			foreach (ListViewItem item in SelectedItems)
				rows.Add(item.Tag);
			CommandContext.SelectedNewsRows = (NewsDataSet.NewsRow[])rows.ToArray(typeof(NewsDataSet.NewsRow));
		}

		protected override void OnColumnClick(ColumnClickEventArgs e)
		{
			base.OnColumnClick(e);
			if (CommandContext == null)
				return;
			string[] names = { "title", "date", "subject" };
			// e.Column is the column's index, not its display position, so reordered columns still
			// map to the right name.
			CommandContext.NewsItemView.OnSortClicked(names[e.Column]);
		}

		protected override void OnEnter(EventArgs e)
		{
			if (CommandContext != null)
				CommandContext.FocusOnList = true;
			base.OnEnter(e);
		}

		protected override void OnLeave(EventArgs e)
		{
			if (CommandContext != null)
				CommandContext.FocusOnList = false;
			base.OnLeave(e);
		}
	}
}
