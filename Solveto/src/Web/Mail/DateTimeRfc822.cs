/*
 * Parses mail header dates. The strict pattern, with weekday, two-digit day, four-digit year and
 * seconds, is tried first. If that fails, the regex finds which parts are present and a matching
 * ParseExact pattern is built, with letter zone names replaced by numeric offsets.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Solveto.Web.Mail
{
	public class DateTimeRfc822
	{
		/// <summary>
		/// Weekday, seconds and zone are optional. The year may have 2 to 4 digits, and the zone is
		/// either a signed four-digit offset or one to three letters.
		/// </summary>
		private static Regex RegexDateTimeRfc822 = new Regex(
			@"\s*(?<dow>[a-z]{3}\s*,\s*)?(?<d>\d{1,2})\s+(?<M>[a-z]{3})\s+(?<y>\d{2,4})"
			+ @"\s+(?<h>\d{2}):(?<M>\d{2})(:(?<s>\d{2}))?(\s+(?<z>[+-]\d{4}|[a-z]{1,3}))?"
			, RegexOptions.Compiled | RegexOptions.IgnoreCase);
		
		private static Regex RegexDateTimeRfc1123 = new Regex(
			//    YYYY-MM-DD T     HH:MM    (  : SS  )? (  + - ...  )?
			 @"\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(?<s>:\d{2})?(\+\d{2}:\d{2})?"
			, RegexOptions.Compiled | RegexOptions.IgnoreCase);
		
		public static DateTime Parse(string value)
		{
			DateTimeFormatInfo dtfi = DateTimeFormatInfo.InvariantInfo;
			DateTimeStyles styles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AllowInnerWhite;
			
			try {
				return DateTime.ParseExact(value, @"ddd, dd MMM yyyy HH:mm:ss zzz", dtfi, styles);
			}
			catch(FormatException) {
				Match m = RegexDateTimeRfc822.Match(value);
				if (!m.Success) {
					throw new FormatException();
				}
				
				StringBuilder format = new StringBuilder();
				
				if (m.Groups["dow"].Success) {
					format.Append(@"ddd, ");
				}
				
				format.Append(@"d MMM ");
				format.Append((m.Groups["y"].Length == 2) ? @"yy" : @"yyyy");
				
				format.Append(@" HH:mm");
				
				if (m.Groups["s"].Length > 0) {
					format.Append(":ss");
				}
				
				Group zgrp = m.Groups["z"];
				if (zgrp.Success) {
					string tzs = zgrp.Value;
					int idx = zgrp.Index;
					// Everything from the zone's position onward is replaced by its offset, so any
					// text after the zone is dropped. An unknown name is left as it is, and the
					// final ParseExact then throws FormatException.
					if (char.IsLetter(tzs[0])) {
						switch (tzs.ToUpperInvariant()) {
						case "UT":
						case "Z":
						case "GMT": value = value.Substring(0, idx) + "+0000"; break;
						case "EST": value = value.Substring(0, idx) + "-0500"; break;
						case "EDT": value = value.Substring(0, idx) + "-0400"; break;
						case "CST": value = value.Substring(0, idx) + "-0600"; break;
						case "CDT": value = value.Substring(0, idx) + "-0500"; break;
						case "MST": value = value.Substring(0, idx) + "-0700"; break;
						case "MDT": value = value.Substring(0, idx) + "-0600"; break;
						case "PST": value = value.Substring(0, idx) + "-0800"; break;
						case "PDT": value = value.Substring(0, idx) + "-0700"; break;
						case "A":   value = value.Substring(0, idx) + "-0100"; break;
						case "M":   value = value.Substring(0, idx) + "-1200"; break;
						case "N":   value = value.Substring(0, idx) + "+0100"; break;
						case "JST": value = value.Substring(0, idx) + "+0900"; break;
						case "Y":   value = value.Substring(0, idx) + "+1200"; break;
						}
					}
					format.Append(@" zzz");
				}
				
				// Example: a weekday, a one-digit day, a two-digit year, no seconds and zone GMT
				// give the pattern "ddd, d MMM yy HH:mm zzz", applied to the text with "+0000" in
				// place of GMT.
				return DateTime.ParseExact(value, format.ToString(), dtfi, styles);
			}
		}
		
	}
	
}
