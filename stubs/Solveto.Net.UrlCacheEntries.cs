// Stand-in for the browser's offline page cache (the WinINet URL cache of Internet Explorer),
// which this machine lacks. Cache downloads the page with WebRequest into a folder under the
// user's application data and records, for each URL, null or the Exception of a failed fetch.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Solveto.Net
{
	public class UrlCacheEntries : IEnumerable
	{
		private readonly Hashtable Entries = Hashtable.Synchronized(new Hashtable());

		public static string CacheFolder
		{
			get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solveto"), "UrlCache"); }
		}

		/// <summary>The number of URLs cached or tried.</summary>
		public int Count
		{
			get { return Entries.Count; }
		}

		/// <summary>The file that holds the cached page of url.</summary>
		public static string GetCachePath(string url)
		{
			byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(url));
			return Path.Combine(CacheFolder, BitConverter.ToString(hash).Replace("-", ""));
		}

		/// <summary>
		/// Fetches url into the cache; a failure is recorded, not thrown.
		/// </summary>
		public void Cache(string url)
		{
			try
			{
				Directory.CreateDirectory(CacheFolder);
				using (WebResponse response = WebRequest.Create(url).GetResponse())
				using (Stream stm = response.GetResponseStream())
				using (FileStream file = File.Create(GetCachePath(url)))
					stm.CopyTo(file);
				Entries[url] = null;
			}
			catch (Exception ex)
			{
				Entries[url] = ex;
			}
		}

		/// <summary>Enumerates DictionaryEntry: the URL, and null or the Exception of its fetch.</summary>
		public IEnumerator GetEnumerator()
		{
			return ((Hashtable)Entries.Clone()).GetEnumerator();
		}
	}
}
