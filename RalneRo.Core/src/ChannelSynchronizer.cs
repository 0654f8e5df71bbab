using System;
using System.Collections;
using System.Collections.Specialized;

namespace RalneRo.Core
{
	/// <summary>
	/// A helper for syncing a list of channels in one channel with a
	/// new list of channels (from a import file).
	/// </summary>
	public class ChannelSynchronizer
	{
		private readonly Channel Channel;
		private Hashtable ByUrl;
		private Hashtable ByUrlNotMarked;
		private Hashtable ByName;
		private Hashtable BySourceId;
		private Hashtable BySourceIdNotMarked;

		public bool IsDirty = false;

		public ChannelSynchronizer(Channel channel)
		{
			this.Channel = channel;
			CreateMaps();
		}

		/// <summary>
		/// Builds the lookup maps from the current children. A later child with the same url
		/// deletes the earlier one, so ByUrl holds one row per url.
		/// </summary>
		void CreateMaps()
		{
			ByUrl = CollectionsUtil.CreateCaseInsensitiveHashtable();
			ByName = CollectionsUtil.CreateCaseInsensitiveHashtable();
			BySourceId = new Hashtable();
			NewsDataSet.ChannelRow[] children = this.Channel.ChannelRow.GetChannelRows();
			foreach( NewsDataSet.ChannelRow child in children )
			{
				if( !child.IsSourceIdNull() )
				{
					string s = child.SourceId;
					if( s != null && s.Length > 0 )
						BySourceId[s] = child;
				}

				if( !child.IsUrlNull() )
				{
					// delete dups
					string url = child.Url;
					NewsDataSet.ChannelRow child2 = (NewsDataSet.ChannelRow)
						ByUrl[url];
					if( child2 != null )
					{
						// The deleted row leaves BySourceId too, so nothing finds or deletes it again.
						if( !child2.IsSourceIdNull() && BySourceId[child2.SourceId] == child2 )
							BySourceId.Remove(child2.SourceId);
						Channel.Delete(child2);
					}

					ByUrl[url] = child;
				}
				else if( !child.IsNameNull() )
				{
					ByName[child.Name] = child;
				}
			}

			// The NotMarked copies start with every existing child; Mark removes matched ones, and
			// whatever stays is a deletion candidate.
			ByUrlNotMarked = (Hashtable)ByUrl.Clone();
			BySourceIdNotMarked = (Hashtable)BySourceId.Clone();
		}

		// note: uri might be a pseudo url
		public Channel Add(string name, string srcid, Uri uri, string htmlurl,
			bool fSubscribe)
		{
			NewsDataSet.ChannelRow child = null;
			string url = uri.AbsoluteUri;
			Channel ch = null; // new child, if any

			// Lookup order is source id first, then url, so a feed whose address changed is still
			// matched by its id and gets the new url.
			if( srcid != null && srcid.Length > 0 )
				child = (NewsDataSet.ChannelRow) BySourceId[srcid];

			if( child == null )
				child = (NewsDataSet.ChannelRow) ByUrl[url];

			if( child != null )
			{
				Mark(child);
				child.SourceId = srcid;
				if( String.Compare(child.Url,url)!=0 )
					child.Url = url;
			}
			else
			{
				ch = Channel.AddChild(uri, fSubscribe);
				if( srcid != null && srcid.Length > 0 )
				{
					ch.SourceId = srcid;
					BySourceId[srcid] = ch.ChannelRow;
				}
				child = ch.ChannelRow;
				ch.IsImported = true;

				// consider it marked even if it's not being temporarily
				// removed from ByUrlNotMarked
				ByUrl[url] = ch.ChannelRow;
				IsDirty = true;
			}

			if( name != null && name.Length > 0 && name != uri.AbsoluteUri )
				child.title = name;

			if( htmlurl != null && htmlurl.Length > 0 )
				child.link = htmlurl;
			else
				child.SetlinkNull();

			// Returns null when an existing child was matched; only newly created children come
			// back.
			return ch; // may be null
		}

		// no auto-create url
		public Channel Add(ChannelType type, string name, string srcid)
		{
			NewsDataSet.ChannelRow child = null;
			Channel ch = null;

			if( srcid != null && srcid.Length > 0 )
				child = (NewsDataSet.ChannelRow) BySourceId[srcid];

			if( child == null )
			{
				// Without a source id match, falls back to a child of the same type and name.
				ch = Channel.FindChild(type, name);
				if( ch == null )
				{
					ch = Channel.AddChild(type, name);
					ch.SourceId = srcid;
					ch.IsImported = true;
					// A fresh child is returned unmarked because it was never in the NotMarked
					// maps.
					return ch;
				}

				ch.SourceId = srcid;
			}
			else
			{
				ch = Channel.FromChannelRow(child);
			}

			Mark(ch.ChannelRow);
			return ch;
		}

		void Mark(NewsDataSet.ChannelRow child)
		{
			if( !child.IsSourceIdNull() )
			{
				string s = child.SourceId;
				BySourceIdNotMarked.Remove(s);
			}

			if( !child.IsUrlNull() )
			{
				string url = child.Url;
				ByUrlNotMarked.Remove(url);
			}

			if( !child.IsNameNull() )
			{
				ByName.Remove(child.Name);
			}
		}

		public void EndSynchronize()
		{
			// Nothing to sync against when the channel had no url or name children, so no deletion
			// pass runs.
			if( ByUrl.Count == 0 && ByName.Count == 0 )
				return;

			foreach( NewsDataSet.ChannelRow child in BySourceIdNotMarked.Values )
				if( IsSafeToDelete(child) )
					Channel.DeleteChild(child);

			foreach( NewsDataSet.ChannelRow child in ByUrlNotMarked.Values )
				if( IsSafeToDelete(child) )
					Channel.DeleteChild(child);

			foreach( NewsDataSet.ChannelRow child in ByName.Values )
				if( IsSafeToDelete(child) )
					Channel.DeleteChild(child);

			IsDirty = true;
		}

		/// <summary>
		/// A childless folder row may always go; otherwise the row and every descendant must be
		/// imported, so user-added entries are kept.
		/// </summary>
		private static bool IsSafeToDelete(NewsDataSet.ChannelRow row)
		{
			// A row in more than one map may already be gone.
			if( (row.RowState & (System.Data.DataRowState.Deleted | System.Data.DataRowState.Detached)) != 0 )
				return false;

			NewsDataSet.ChannelRow[] kids = row.GetChannelRows();
			if( row.ChannelType == (int)ChannelType.Folder && kids.Length == 0 )
				return true;

			if( ! Channel.GetIsImported(row) )
				return false;

			foreach( NewsDataSet.ChannelRow c in kids )
			{
				if( ! IsSafeToDelete(c) )
					return false;
			}

			return true;
		}
	}
}
