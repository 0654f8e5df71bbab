/*
 * Holds product-wide settings as static state shared by the whole process. SetOemType selects the
 * edition: it sets the display name, may turn off registration checks and set
 * ObvaDex.AppMessage.DisableErrorServer, extends the OPML base URL, and rebuilds the user-agent
 * string. Until it runs, DisplayName and UserAgent are null and the OPML URLs use the common base.
 * The URL properties join a base with fixed file names, and the filter properties build row-filter
 * text that matches lists under the common base.
 */
using System;
using System.Text;

namespace RalneRo.Core
{
	public class ProductInfo
	{
		private ProductInfo ()
		{
		}

		#region OemType
		static OemType _OemType;
		public static OemType OemType
		{
			get { return _OemType; }
		}
		private const string OpmlBaseUrl = "http://www.feeds.example/Rss/Opml/";
		/// <summary>
		/// Starts as the common base; the Elbelia edition appends its enum name and a slash, giving
		/// base + "Elbelia/".
		/// </summary>
		private static string OpmlOemBaseUrl = OpmlBaseUrl;
		public static void SetOemType (OemType oem)
		{
			_OemType = oem;
			// Only None and Elbelia have cases; any other value leaves the display name unchanged.
			switch (OemType)
			{
				case OemType.None:
					_DisplayName = "RalneRo";
					break;
				case OemType.Elbelia:
					{
						DisableRegistration = true;
						_DisplayName = "いきなり事情通";
						ObvaDex.AppMessage.DisableErrorServer = true;
						OpmlOemBaseUrl += OemType.ToString() + '/';
						break;
					}
			}
			// The user agent is rebuilt on every call, whichever edition is chosen.
			OnUserAgentChanged();
		}
		#endregion

		#region DisplayName
		private static string _DisplayName;
		public static string DisplayName
		{
			get { return _DisplayName; }
		}
		#endregion

		#region IsFullFeature
		private static object RegisterSync = new object();
		private static bool DisableRegistration = false;
		public static bool IsFullFeature
		{
			get
			{
				// Editions with registration disabled count as full-featured without taking the
				// lock.
				if (DisableRegistration) return true;
				// Serializes calls into the registration check across threads.
				lock (RegisterSync)
				{
					return ObvaDex.Register.IsRegisteredOrTrial();
				}
			}
		}
		#endregion

		#region Url
		/// <summary>
		/// OPMLファイルの URLSchema。
		/// </summary>
		public const string UrlSchema = "rssnews";
		/// <summary>
		/// OPMLファイルの Url の接頭。
		/// </summary>
		public const string UrlChannelPrefix = UrlSchema + "://" + "Channel/";
		public const string UrlItemPrefix = UrlSchema + "://" + "Item/";
		public static string OpmlUrl
		{
			// Uses the edition base, so Elbelia fetches base + "Elbelia/RalneRo.xml".
			get { return OpmlOemBaseUrl + OpmlName; }
		}
		public static string OpmlUrlFilter
		{
			// Uses the common base, so it matches this file under the plain base and under every
			// edition folder.
			get { return GetUrlFilter("Url", OpmlName); }
		}
		public static string KeywordsUrl
		{
			get { return OpmlOemBaseUrl + KeywordsName; }
		}
		private const string KeywordsName = "Keywords.xml";
		public static string KeywordsUrlFilter
		{
			get { return GetUrlFilter("Url", KeywordsName); }
		}
		/// <summary>
		/// Builds a row filter such as "Url LIKE 'base%' AND Url LIKE '%RalneRo.xml'". It always
		/// uses the common base, so edition-specific lists under it also match.
		/// </summary>
		private static string GetUrlFilter (string fldname, string name)
		{
			// For KeywordsUrlFilter this yields "Url LIKE 'base%' AND Url LIKE '%Keywords.xml'".
			StringBuilder sb = new StringBuilder (128);
			sb.Append (fldname);
			sb.Append (" LIKE '");
			sb.Append (OpmlBaseUrl);
			sb.Append ("%' AND ");
			sb.Append (fldname);
			sb.Append (" LIKE '%");
			sb.Append (name);
			sb.Append ("'");
			return sb.ToString ();
		}
		#endregion

		#region UserAgent
		public static string UserAgent
		{
			get { return _UserAgent; }
		}
		private const string OpmlName = "RalneRo.xml";
		/// <summary>
		/// Placeholders: {0} product name, {1} product version, {2} core suffix, {3} IE part, {4}
		/// OS part, {5} .NET part. The default gives "Name/ver (MSIE X; Windows NT Y; .NET CLR Z)"
		/// plus the suffix.
		/// </summary>
		private const string DefaultUserAgentTemplate = "{0}/{1} ({3}{4}{5}{2})";
		private static string _UserAgent;
		private static void OnUserAgentChanged ()
		{
			// A missing or empty UserAgentTemplate setting falls back to the default; a custom
			// template may use any of the six indices.
			string template = System.Configuration.ConfigurationSettings.AppSettings["UserAgentTemplate"];
			if (template == null || template.Length == 0)
				template = DefaultUserAgentTemplate;
			string name = ObvaDex.Application2.ProductName;
			string ie = "MSIE " + ObvaDex.AppMessage.IeVersion;

			string os = null;
			System.OperatingSystem system = Environment.OSVersion;
			// Win32NT gives "; Windows NT ", Win32Windows gives "; Win 9x ", and any other
			// platform gives "; Windows ", each followed by the OS version.
			switch (system.Platform)
			{
				case PlatformID.Win32NT:
					os = "; Windows NT " + system.Version;
					break;
				case PlatformID.Win32Windows:
					os = "; Win 9x " + system.Version;
					break;
				default:
					os = "; Windows " + system.Version;
					break;
			}

			string net = System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion ();
			// Drops a leading 'v', so "vX.Y" becomes "X.Y".
			net = "; .NET CLR " + net.Substring (net[0] == 'v' ? 1 : 0);

			// When the product name is "RalneRo", {2} is null and formats as empty; otherwise it
			// adds "; RalneRo " and the core assembly version.
			_UserAgent = string.Format(template, name, System.Windows.Forms.Application.ProductVersion,
				name != "RalneRo" ? "; RalneRo " + typeof(News).Assembly.GetName ().Version : null, ie, os, net);
		}
		#endregion

		#region WelcomeHtml
		private static string _WelcomeHtml = @"<h2>ニュースを購読するには</h2>
<p>{0} に登録されている配信元の中から選ぶことも、配信元を指定して購読することもできます。</p>

<p style='font-weight:bold;background:#c0c0c0;padding:0.5em 1em 0.5em 1em'>登録されている配信元の中から選ぶ</p>
<p>以下の手順で、購読する配信元を選択します。</p>
<ol>
<li>[ツール] メニューの [すべて更新] をクリックします。左側の [標準リスト] のアイコンがフォルダに変わります。</li>
<li>左側の [標準リスト] を開き、その中で購読したい配信元、あるいはフォルダを選択して [ファイル] メニューの [購読] をクリックします。 購読を開始すると、アイコンが緑に変わります。</li>
</ol>

<p style='font-weight:bold;background:#c0c0c0;padding:0.5em 1em 0.5em 1em'>配信元を指定する</p>
<p>以下の二つの方法があります。</p>
<ul>
<li>ブラウザで購読したい記事を開き、そこからドラッグドロップします。{0} で購読できる記事は通常、XML、RDF、RSS、OPML などと表示されています。</li>
<li>[ファイル] メニューの [ニュースの追加] をクリックし、購読したいアドレスを入力します。</li>
</ul>
<p>また [表示] メニューの [Web 表示] で、メールのようなリスト表示と Web 表示を切り替えることができます。</p>
<p>より詳しい説明は、[ヘルプ] メニューの [ヘルプ] をご参照ください。</p>";
		public static string WelcomeHtml
		{
			// Both {0} slots in the page get DisplayName, which is empty before SetOemType has
			// run.
			get { return String.Format (_WelcomeHtml, DisplayName); }
		}
		#endregion

		#region IsUrlSchema
		public static bool IsUrlSchema (string url)
		{
			return string.Compare (url, 0, UrlSchema, 0, UrlSchema.Length, true) == 0 && url[UrlSchema.Length] == ':';
		}
		#endregion
	}
}
