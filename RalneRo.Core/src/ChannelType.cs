/*
 * Lists channel kinds with fixed numeric values; Uri and Subscribe take 128 and 129.
 */
using System;

namespace RalneRo.Core
{
	public enum ChannelType
	{
		Folder = 1,
		Uri = 128,
		Subscribe = 129,
		Filter = 2,
		Error = 3,
	}
}
