/*
 * Declares the handler signature for channel-change events: a sender plus ChannelChangedEventArgs.
 */
namespace RalneRo.Core
{
	public delegate void ChannelChangedEventHandler (object sender, ChannelChangedEventArgs e);
}
