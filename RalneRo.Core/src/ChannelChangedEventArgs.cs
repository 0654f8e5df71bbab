/*
 * Event data listing changed channels; the single-channel constructor wraps its argument in a
 * one-element array.
 */
using System;

namespace RalneRo.Core
{
	public class ChannelChangedEventArgs : EventArgs
	{
		public Channel[] Channels;

		public ChannelChangedEventArgs(Channel[] channels)
		{
			Channels = channels;
		}

		public ChannelChangedEventArgs(Channel channel)
		{
			Channels = new Channel[]{channel};
		}
	}
}
