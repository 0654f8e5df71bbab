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
}
