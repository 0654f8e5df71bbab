/*
 * Static helpers for news item rows. They read and change the bit flags in each row's Flags
 * column, build DataTable filter strings over those bits, delete or trim rows, find duplicates,
 * and render an item as HTML or as a mail message. Every flag change passes through the array
 * SetFlags overload. That overload takes the owning News data set's writer lock, can widen the
 * change to all rows that share a link, and raises the change event only when News.SetFlags
 * reports a change. Most loops skip rows removed from their table by catching
 * RowNotInTableException.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mail;
using RalneRo.Core;

namespace RalneRo.Core {
    /// <summary>
    /// Holds only static members that act on NewsDataSet.NewsRow instances owned by a News data
    /// set.
    /// </summary>
    public class NewsItem {
    #region なんか

        /// <summary>
        /// Shared zero-length array, so callers can return an empty result without allocating one
        /// each time.
        /// </summary>
        public static NewsDataSet.NewsRow[] EmptyRows = new NewsDataSet.NewsRow[0];

    #endregion

    #region Flags [public const]

        /// <summary>
        /// Bit values stored in the integer Flags column; the filter constants below depend on Read
        /// and Later being the two lowest bits.
        /// </summary>
        [Flags]
        public enum Flags {
            Read            = 0x0001,
            Later           = 0x0002,
            CachedOffline   = 0x0040,
            LastUpdate      = 0x8000,
            SourceDate      = 0x10000,

            None            = 0,
        }

        /// <summary>
        /// Bits for the separate "State" column written by MarkCacheOffline, not for Flags.
        /// </summary>
        [Flags]
        public enum States {
            CacheOffline = 0x01,
            None = 0
        };

        /// <summary>
        /// Flags%2 isolates the Read bit, so a value of 0 means unread.
        /// </summary>
        public const string FilterUnread = "(Flags%2)=0";
        /// <summary>
        /// Flags%4 isolates the Read and Later bits: 0 is unread and not later, 1 is read and not
        /// later, and 2 or 3 has Later set; for example Flags 0x8003 gives 3, which only
        /// FilterLater and FilterUnreadOrLater accept.
        /// </summary>
        public const string FilterUnreadAndNotLater = "(Flags%4)=0";
        public const string FilterUnreadOrLater = "(Flags%4)<>1";
        public const string FilterLater = "(Flags%4)>1";
        public const string FilterReadAndNotLater = "(Flags%4)=1";
    #endregion

        /// <summary>
        /// Attribute name that WriteHtml puts on an item's elements, with the item id as its value.
        /// </summary>
        public const string  NewsItemAttributeName = "NGId";
        public const string  CmdAttributeName = "NGCmd";

        public static bool IsUnread(NewsDataSet.NewsRow row) {
            return !GetFlags(row, Flags.Read);
        }

        /// <summary>
        /// Read changes use the same-URL option and raise the change event.
        /// </summary>
        public static void MarkRead(NewsDataSet.NewsRow row, bool fRead) {
            SetFlags(row, Flags.Read, fRead, true, true);
        }

        public static void MarkRead(Array rows, bool fRead) {
            SetFlags(rows, Flags.Read, fRead, true, true);
        }

        public static bool IsLater(NewsDataSet.NewsRow row) {
            return GetFlags(row, Flags.Later);
        }

        /// <summary>
        /// Unlike MarkRead, Later changes stay on the given row only, because fUseUrl is false.
        /// </summary>
        public static void MarkLater(NewsDataSet.NewsRow row, bool fLater) {
            SetFlags(row, Flags.Later, fLater, false, true);
        }

        public static void MarkLater(Array rows, bool fLater) {
            SetFlags(rows, Flags.Later, fLater, false, true);
        }

        /// <summary>
        /// An empty array gives false, but rows already removed from the table are skipped, so an
        /// array holding only such rows gives true.
        /// </summary>
        public static bool IsAllLater(Array rows) {
            if (rows.Length == 0) {
                return false;
            }
            foreach (NewsDataSet.NewsRow row in rows) {
                try {
                    if (!IsLater(row)) {
                        return false;
                    }
                } catch (RowNotInTableException) {
                }
            }
            return true;
        }

        public static bool IsUnreadOrLater(NewsDataSet.NewsRow row) {
            // Masks the Read and Later bits and is false only for exactly Read: masked value 1
            // gives false, while 0, 2 and 3 give true.
            return (row.Flags & (int)(Flags.Read | Flags.Later)) != (int)Flags.Read;
        }


        /// <summary>
        /// Always sets Read; Later is cleared as well when fClearLater is true, in the same single
        /// update.
        /// </summary>
        public static void MarkReadAndClearLater(NewsDataSet.NewsRow row, bool fClearLater) {
            SetFlags(row, Flags.Read, fClearLater ? Flags.Later : Flags.None, true, true);
        }


        public static bool IsCachedOffline(NewsDataSet.NewsRow row) {
            return GetFlags(row, Flags.CachedOffline);
        }
        /// <summary>
        /// This and the next two setters raise no change event and ignore the same-URL option.
        /// </summary>
        public static void SetIsCachedOffline(NewsDataSet.NewsRow row, bool fSet) {
            SetFlags(row, Flags.CachedOffline, fSet, false, false);
        }

        public static void SetIsLastUpdate(NewsDataSet.NewsRow row, bool fSet) {
            SetFlags(row, Flags.LastUpdate, fSet, false, false);
        }

        public static bool HasSourceDate(NewsDataSet.NewsRow row) {
            return GetFlags(row, Flags.SourceDate);
        }
        /// <summary>
        /// There is no counterpart that clears SourceDate; the bit can only be turned on here.
        /// </summary>
        public static void SetHasSourceDate(NewsDataSet.NewsRow row) {
            SetFlags(row, Flags.SourceDate, Flags.None, false, false);
        }

        static bool GetFlags(NewsDataSet.NewsRow row, Flags flags) {
            return (row.Flags & (int)flags) != 0;
        }

        /// <summary>
        /// Turns a bool into a set/reset pair: true sets the bits and false resets them.
        /// </summary>
        static void SetFlags(NewsDataSet.NewsRow row, Flags flags, bool fSet, bool fUseUrl, bool fFireEvent) {
            if (fSet) {
                SetFlags(row, flags, Flags.None, fUseUrl, fFireEvent);
            } else {
                SetFlags(row, Flags.None, flags, fUseUrl, fFireEvent);
            }
        }

        /// <summary>
        /// Wraps one row in an array so that every path ends in the array overload.
        /// </summary>
        static void SetFlags(NewsDataSet.NewsRow row, Flags set, Flags reset, bool fUseUrl, bool fFireEvent) {
            SetFlags(new NewsDataSet.NewsRow[]{row}, set, reset, fUseUrl, fFireEvent);
        }

        static void SetFlags(Array rows, Flags flags, bool fSet, bool fUseUrl, bool fFireEvent) {
            if (fSet) {
                SetFlags(rows, flags, Flags.None, fUseUrl, fFireEvent);
            } else {
                SetFlags(rows, Flags.None, flags, fUseUrl, fFireEvent);
            }
        }

        /// <summary>
        /// Nothing happens when the array is empty or News.GetTable finds no table for the rows.
        /// </summary>
        static void SetFlags(Array rows, Flags set, Flags reset, bool fUseUrl, bool fFireEvent) {
            if (rows.Length == 0) {
                return;
            }

            NewsDataSet.NewsDataTable table = News.GetTable(rows);
            if (table == null) {
                return;
            }

            News    news = (News)table.DataSet;
            // A caller's request to spread the change by URL takes effect only when the user
            // option IsMarkSameUrl is on.
            if (fUseUrl) {
                fUseUrl = news.UserOptions.IsMarkSameUrl;
            }

            bool    f = false;
            using (IDisposable locker = news.DataLock.AcquireWriterLock()) {
                DataColumn  column = news.News.FlagsColumn;
                // In URL mode, each row with a link contributes all rows found for that link to
                // urls, and those rows are updated together afterwards; a row without a link is
                // updated on its own.
                if (fUseUrl) {
                    ArrayList   urls = new ArrayList();
                    foreach (NewsDataSet.NewsRow row in rows) {
                        if (row == null) {
                            continue;
                        }
                        // A row deleted from its table throws on field access and is skipped.
                        try {
                            if (!row.IslinkNull()) {
                                news.FindNewsRowsByUrl(urls, row.link);
                            } else {
                                f |= News.SetFlags(row, column, (int)set, (int)reset);
                            }
                        } catch (RowNotInTableException) {
                        }
                    }
                    f |= News.SetFlags(urls, column, (int)set, (int)reset);
                } else {
                    f = News.SetFlags(rows, column, (int)set, (int)reset);
                }
            }
            // The event fires after the writer lock is released, and only if some row's value
            // changed.
            if (f) {
                if (fFireEvent) {
                    news.OnNewsItemChanged();
                }
            }
        }

        /// <summary>
        /// Unlike SetFlags, this always matches by URL, whatever IsMarkSameUrl says, and raises the
        /// event while it still holds the writer lock.
        /// </summary>
        public static bool MarkReadByUrl(News news, string url, bool fClearLater) {
            using (IDisposable locker = news.DataLock.AcquireWriterLock()) {
                bool    f = SetFlagsForUrl(news, url, Flags.Read, fClearLater ? Flags.Later : Flags.None);
                if (f) {
                    news.OnNewsItemChanged();
                }
                return f;
            }
        }

        /// <summary>
        /// Expects the caller to hold the writer lock already; it has no lock of its own.
        /// </summary>
        static bool SetFlagsForUrl(News news, string url, Flags set, Flags reset) {
            DataColumn  col = news.News.FlagsColumn;

            ArrayList   rows = new ArrayList();
            news.FindNewsRowsByUrl(rows, url);
            return News.SetFlags(rows, col, (int)set, (int)reset);
        }


    #region フィルター文字列の作成

        /// <summary>
        /// Appends one DataView condition and joins it to any existing text with AND; NoFilter
        /// leaves the builder unchanged.
        /// </summary>
        public static void AppendFilter(StringBuilder filter, Flags flags, FilterType type) {
            if (type == FilterType.NoFilter) {
                return;
            }
            if (filter.Length > 0) {
                filter.Append(" AND ");
            }
            // Divides Flags by the flag value, converts the result to Int32 and tests it modulo 2;
            // Filter keeps rows where that is 1, and any other type, such as Exclude, keeps rows
            // where it is 0.
            filter.Append("(CONVERT(Flags/");
            filter.Append((int)flags);
            filter.Append(type == FilterType.Filter ? ",System.Int32)%2)=1" : ",System.Int32)%2)=0");
        }
    #endregion

    #region オフラインキャッシュ

        /// <summary>
        /// Does nothing when the row's Flags already has CachedOffline; otherwise writes
        /// States.CacheOffline into the "State" column.
        /// </summary>
        public static void MarkCacheOffline(NewsDataSet.NewsRow row, bool fSet) {

            if (!row.IsFlagsNull() && (row.Flags & (int)Flags.CachedOffline) != 0) {
                return;
            }
            News.SetFlags(row, "State", (int)States.CacheOffline, fSet);
        }
    #endregion

        public static string GetProtocolUrl(NewsDataSet.NewsRow row) {
            // Builds a URL from the fixed prefix and ItemId, for example ItemId 42 gives
            // "rssnews:://Item/42".
            return "rssnews:://Item/" + row.ItemId;
        }

        public static int IdFromProtocolUrl(string url) {
            string  urlPath = "rssnews:://Item/";
            // The prefix check ignores case and returns 0 on a mismatch; after a match the rest
            // goes to int.Parse, which throws if it is not a whole number.
            return 0 != String.Compare(url, 0, urlPath, 0, urlPath.Length, true)
                ? 0 : int.Parse(url.Substring(urlPath.Length));
        }

    #region 削除

        /// <summary>
        /// The public path deletes every row and also clears each row's channel last-modified
        /// value.
        /// </summary>
        public static void Delete(Array rows) {
            Delete(rows, rows.Length, true);
        }

        /// <summary>
        /// Works on the first min(rows.Length, max) entries and returns that count, which includes
        /// null entries it skipped; the change event fires even when nothing was deleted.
        /// </summary>
        static int Delete(Array rows, int max, bool fClearModified) {
            News    news = News.GetNews(rows);
            if (news == null) {
                return 0;
            }

            int     length = Math.Min(rows.Length, max);
            using (IDisposable locker = news.DataLock.AcquireWriterLock()) {
                for (int i = 0; i < length; i++) {
                    NewsDataSet.NewsRow  row = (NewsDataSet.NewsRow)rows.GetValue(i);
                    if (row == null) {
                        continue;
                    }
                    // The channel row is read before Delete, while the row's fields are still
                    // reachable.
                    NewsDataSet.ChannelRow   channel = row.ChannelRow;
                    if (fClearModified && channel != null) {
                        Channel.ClearLastModified(channel);
                    }
                    row.Delete();
                }
            }
            news.OnNewsItemChanged();
            return length;
        }

        /// <summary>
        /// Deletes count minus max rows, in up to three rounds that each start with the oldest by
        /// date: read items that are not later, then unread items that are not later, then later
        /// items.
        /// </summary>
        public static void DeleteIfMoreThan(News news, int max) {
            NewsDataSet.NewsDataTable    table = news.News;
            int count = table.Count;
            int delete = count - max;
            // A table already at or under max is left untouched.
            if (delete <= 0) {
                return;
            }

            using (IDisposable locker = news.DataLock.AcquireWriterLock()) {
                using (NewsItemView my = new NewsItemView(table)) {
                //  古い既読記事を削除
                    my.ItemViewState = NewsItemView.ItemViewStateValues.ReadAndNotLater;
                    my.FilterTimeSpan = TimeSpan.Zero;
                    my.Sort = "date";
                    my.FilterLastUpdate = FilterType.Exclude;
                    my.ApplyFilter();
                    // Delete caps each round at the number still needed; for example with 1200
                    // rows and max 1000, 150 old read rows give resultRead 150 and leave 50 for
                    // the unread round.
                    int     resultRead = Delete(my.SelectRow(), delete, false);
                    int     rest = delete - resultRead;
                    if (rest <= 0) {
                        news.AddLog(null, $"記事が {count} 件になったので、{delete} 件の古い既読記事を削除しました。");
                        return;
                    }

                //  さらに古い未読記事を削除
                    my.ItemViewState = NewsItemView.ItemViewStateValues.UnreadAndNotLater;
                    my.ApplyFilter();
                    int     resultUnread = Delete(my.SelectRow(), rest, false);
                    rest -= resultUnread;
                    if (rest <= 0) {
                        news.AddLog(null, $"記事が {count} 件になったので、{resultRead} 件の古い既読記事と {resultUnread} 件の未読記事を削除しました。");
                        return;
                    }

                //  さらに古い Later 状態の記事を削除
                    my.ItemViewState = NewsItemView.ItemViewStateValues.Later;
                    my.ApplyFilter();
                    int     resultLater = Delete(my.SelectRow(), rest, false);
                    news.AddLog(null, $"記事が {count} 件になったので、{resultRead} 件の既読記事、{resultUnread} 件の未読記事と {resultLater} 件の後で読む記事を削除しました。");
                }
            }
        }


    #endregion

        /// <summary>
        /// Looks for an existing row in the same channel with the same title that has the row's
        /// link, or its www-prefixed variant.
        /// </summary>
        public static NewsDataSet.NewsRow FindDuplicatedRow(News news, NewsDataSet.NewsRow row) {
            bool    hasSourceDate = HasSourceDate(row);
            int     channelId = row.ChannelId;
            string  title = row.IstitleNull() ? null : row.title;

            //  url が違っても、同じだと判断し、
            //  タグの抜けを補う
            ArrayList   a = new ArrayList();
            using (IDisposable locker = news.DataLock.AcquireReaderLock()) {
                if (!row.IslinkNull()) {
                    string  url = row.link;
                    news.FindNewsRowsByUrl(a, url);

                    if (url.StartsWith("http://") && !url.StartsWith("http://www.")) {
                        url = "http://www." + url.Substring(7);
                        news.FindNewsRowsByUrl(a, url);
                    }
                } else {
                    // A row without a link is matched against rows found for a null URL.
                    news.FindNewsRowsByUrl(a, null);
                }

                foreach (NewsDataSet.NewsRow row2 in a) {
                    try {
                        if (channelId != row2.ChannelId) {
                            continue;
                        }
                        // Titles must agree exactly, and a null title matches only another null
                        // title.
                        if (row2.IstitleNull()) {
                            if (title != null) {
                                continue;
                            }
                        } else {
                            if (row2.title != title) {
                                continue;
                            }
                        }
                        // If neither row has a source date, the candidate is a match. If the row
                        // has one, the candidate needs one too, with an equal date. If only the
                        // candidate has one, it is no match.
                        bool    hasSourceDate2 = HasSourceDate(row2);
                        if (!hasSourceDate && !hasSourceDate2) {
                            return row2;
                        } else if (hasSourceDate) {
                            if (hasSourceDate2 && row.date == row2.date) {
                                return row2;
                            }
                        }
                    } catch (RowNotInTableException) {
                        //  dataset column の値参照中に row 削除可能性
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rows removed from their table are skipped, so the result can be shorter than the input.
        /// </summary>
        public static int[] GetId(NewsDataSet.NewsRow[] rows) {
            if (rows == null || rows.Length == 0) {
                return new int[0];
            }

            ArrayList   ids = new ArrayList(rows.Length);
            for (int i = 0; i < rows.Length; i++) {
                NewsDataSet.NewsRow row = rows[i];
                try {
                    ids.Add(row.ItemId);
                } catch (RowNotInTableException) {
                }
            }
            return (int[])ids.ToArray(typeof(int));
        }

        /// <summary>
        /// Maps ItemId to row; when an ItemId repeats, the later row replaces the earlier one.
        /// </summary>
        public static Hashtable GetIdAsHashtable(NewsDataSet.NewsRow[] rows) {
            Hashtable    h = new Hashtable();
            if (rows == null || rows.Length == 0) {
                return h;
            }

            for (int i = 0; i < rows.Length; i++) {
                NewsDataSet.NewsRow row = rows[i];
                try {
                    h[row.ItemId] = row;
                } catch (RowNotInTableException) {
                }
            }
            return h;
        }

        public static NewsDataSet.NewsRow[] GetRow(DataRow[] rows) {
            NewsDataSet.NewsRow[]    dstRows = new NewsDataSet.NewsRow[rows.Length];
            // Array.Copy casts each DataRow to NewsRow and throws if any element is of another
            // type.
            Array.Copy(rows, dstRows, rows.Length);
            return dstRows;
        }

        /// <summary>
        /// Mode 0 shows only the time for today's items; WriteHtml uses mode 1, which always adds
        /// the month and day within the current year.
        /// </summary>
        public static string ToString(DateTime dt) {
            return ToString(dt, 0);
        }

        static string ToString(DateTime dt, int mode) {
            dt = News.ToLocalTime(dt);
            DateTime    now = DateTime.Now;
            // Items from another year show only the date; "/" in the format is replaced by the
            // culture's date separator.
            if (dt.Year != now.Year) {   //前の年の記事
                return dt.ToString("yyyy/M/d");
            }

            if (mode != 0) {
                return dt.ToString("M/d H:mm");
            }
            if (dt.Date != now.Date) {    //前日以前
                return dt.ToString("M/d H:mm");
            } else {                    //今日
                return dt.ToString("H:mm:ss");
            }
        }

        /// <summary>
        /// Writes one item block: a header with read/later checkboxes and a menu mark, a title line
        /// with link, creator, channel and date, and then the description.
        /// </summary>
        public static void WriteHtml(TextWriter writer, NewsDataSet.NewsRow row) {
            News    news = (News)row.Table.DataSet;
            int     itemId = row.ItemId;
            // The value starts with a space so that it can be appended straight after a tag name
            // or attribute.
            string  attr = " " + NewsItemAttributeName + "=" + itemId;
            NewsItemView    view = news.NewsItemView;
            Channel channel = view.GetChannelIfSingle();
            bool    fUnread = IsUnread(row);
            // The U or R class marks the item as unread or read; it goes on the title div and on
            // the link.
            string  s = fUnread ? " class=U" : " class=R";

            writer.Write("<div class=T " + attr + "><div class=C>");
            // The NGCmd values name the command that each checkbox stands for, next to the item's
            // NGId.
            AddCheckBox(writer, "NGCmd=MarkRead", "既読", !fUnread);
            AddCheckBox(writer, "NGCmd=MarkLater", "後で", IsLater(row));
            writer.Write("<span class=M>▼</span></div>");
            writer.Write("<div");
            writer.Write(s);
            writer.Write(">");

            string  link = row.IslinkNull() ? "" : row.link;
            // The anchor is written only for a non-empty link; otherwise the title appears as
            // plain text.
            if (link != null && link.Length > 0) {
                writer.Write("<a href='");
                writer.Write(HttpUtility.HtmlAttributeEncode(link));
                writer.Write("' ");
                writer.Write(s);
                writer.Write(attr);
                writer.Write(">");
            }
            writer.Write(row.IstitleNull() ? "件名がありません" : HttpUtility.HtmlEncode(row.title));
            if (link != null && link.Length > 0) {
                writer.Write("</a>");
            }
            writer.Write(" <font size='-1'>[");
            if (!row.IscreatorNull()) {
                writer.Write(HttpUtility.HtmlEncode(row.creator));
                writer.Write(", ");
            }
            // The channel name is left out when the view shows a single channel that this row
            // belongs to.
            if (channel == null || row.ChannelId != channel.Id) {
                NewsDataSet.ChannelRow    channelRow = row.ChannelRow;
                Channel.WriteNameHtml(writer, channelRow, true);
                writer.Write(", ");
            }
            writer.Write(ToString(row.date, 1));
            writer.Write("]");
            writer.Write("</font></div></div>");

            // The description is written as HTML, not encoded, after RemoveScript.
            if (!row.IsdescriptionNull()) {
                writer.Write("<div class=D>");
                writer.Write(RemoveScript(row.description));
                writer.Write("</div>");
            }
        }

        static readonly Regex ScriptElement = new Regex(@"<script\b.*?(</script\s*>|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex EventHandlerAttribute = new Regex(@"(?<=<[a-z][^<>]*)[\s/]on\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]*)", RegexOptions.IgnoreCase);
        static readonly Regex ScriptUrl = new Regex(@"(?<=<[a-z][^<>]*)\b(java|vb)script\s*:", RegexOptions.IgnoreCase);

        /// <summary>
        /// A feed's HTML as it is shown, less its script elements, event handler attributes and
        /// script URLs.
        /// </summary>
        internal static string RemoveScript(string html) {
            // Matches lazily from "<script" to the nearest closing tag, or to the end of the text
            // if there is none; Singleline lets the match span lines.
            html = ScriptElement.Replace(html, "");
            // The lookbehind restricts removal to inside a tag, that is after "<letter" with no
            // angle bracket in between; the on-name and its double-quoted, single-quoted or bare
            // value are removed together.
            html = EventHandlerAttribute.Replace(html, "");
            // Removes only the "javascript:" or "vbscript:" scheme text inside a tag, leaving the
            // rest of the attribute value.
            return ScriptUrl.Replace(html, "");
        }

        /// <summary>
        /// idattr is written raw into the tag, so it must already be valid attribute text.
        /// </summary>
        static void AddCheckBox(TextWriter writer, string idattr, string name, bool fCheck) {
            writer.Write(" <input type=checkbox ");
            writer.Write(idattr);
            if (fCheck) {
                writer.Write(" checked=checked");
            }
            writer.Write(">");
            writer.Write(name);
        }

        /// <summary>
        /// The subject is "[DisplayName] title"; From is the quoted creator and channel name, and
        /// the body is the link or an HTML page.
        /// </summary>
        public static MailMessage CreateMailMessage(NewsDataSet.NewsRow row) {
            MailMessage     mail = new MailMessage();
            StringBuilder   sb = new StringBuilder(256);
            sb.Append("[");
            sb.Append(ProductInfo.DisplayName);
            sb.Append("] ");
            if (!row.IstitleNull()) {
                sb.Append(row.title);
            }
            mail.Subject = sb.ToString();

            sb.Length = 0;
            // The builder starts with a quote, so a length above 1 means a creator or channel name
            // was added; with neither, From is left unset.
            sb.Append("\"");
            if (!row.IscreatorNull()) {
                sb.Append(row.creator);
            }
            if (!row.IsChannelIdNull()) {
                // The comma is added only when a creator came before the channel name.
                if (sb.Length > 1) {
                    sb.Append(", ");
                }
                NewsDataSet.ChannelRow    channel = row.ChannelRow;
                sb.Append(Channel.GetName(channel));
            }
            if (sb.Length > 1) {
                sb.Append("\"");
                mail.From = sb.ToString();
            }

            sb.Length = 0;
        //  本文
            if (row.IsdescriptionNull()) {
                if (!row.IslinkNull()) {
                    sb.Append(row.link);
                }
            } else {
                // With a description the body is UTF-8 HTML: an encoded link anchor, then the
                // description after RemoveScript.
                mail.BodyFormat = MailFormat.Html;
                mail.BodyEncoding = Encoding.UTF8;

                sb.Append("<html><head>");
                sb.Append("</head><body>");
                if (!row.IslinkNull()) {
                    sb.Append("<a href=\"");
                    sb.Append(HttpUtility.HtmlAttributeEncode(row.link));
                    sb.Append("\">");
                    sb.Append(HttpUtility.HtmlEncode(row.link));
                    sb.Append("</a><br>");
                }
                sb.Append(RemoveScript(row.description));
                sb.Append("</body></html>");
            }
            // Body stays unset when there is neither a description nor a link.
            if (sb.Length > 0) {
                mail.Body = sb.ToString();
            }
            return mail;
        }
    }
}
