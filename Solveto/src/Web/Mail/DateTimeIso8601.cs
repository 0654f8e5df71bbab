/*
 * Parses XML Schema date-times with XmlConvert, and on FormatException retries with a pattern that
 * has minutes and an offset but no seconds.
 */
using System;
using System.Xml;

namespace Solveto.Web.Mail
{
	public class DateTimeIso8601
	{
		public static DateTime Parse(string value)
		{
			try {
				return XmlConvert.ToDateTime(value);
			}
			catch (FormatException) {
				return XmlConvert.ToDateTime(value, AdditionalFormats);
			}
		}
		
		private static string[] AdditionalFormats = new string[] {
			"yyyy-MM-ddTHH:mmzzzzz",
		};
	}
	
}
