using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Mail;

namespace Solveto.Web.Mail
{
	/// <summary>
	/// Writes a MailMessage as an RFC 822 message: headers encoded by RFC 2047 where they are not
	/// ASCII, and the body in base64.
	/// </summary>
	public class Rfc822MessageWriter
	{
		public static void Write(Stream stm, MailMessage mail, DateTime date)
		{
			Encoding encoding = mail.BodyEncoding != null ? mail.BodyEncoding : Encoding.UTF8;
			StringBuilder sb = new StringBuilder();
			AppendHeader(sb, "From", mail.From);
			AppendHeader(sb, "To", mail.To);
			AppendHeader(sb, "Subject", mail.Subject);
			AppendHeader(sb, "Date", date.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture));
			AppendHeader(sb, "MIME-Version", "1.0");
			AppendHeader(sb, "Content-Type", (mail.BodyFormat == MailFormat.Html ? "text/html" : "text/plain") + "; charset=" + encoding.WebName);
			AppendHeader(sb, "Content-Transfer-Encoding", "base64");
			sb.Append("\r\n");
			string body = Convert.ToBase64String(encoding.GetBytes(mail.Body != null ? mail.Body : ""));
			for (int i = 0; i < body.Length; i += 76)
			{
				sb.Append(body, i, Math.Min(76, body.Length - i));
				sb.Append("\r\n");
			}
			byte[] bytes = Encoding.ASCII.GetBytes(sb.ToString());
			stm.Write(bytes, 0, bytes.Length);
		}

		private static void AppendHeader(StringBuilder sb, string name, string value)
		{
			if (value == null || value.Length == 0)
				return;
			sb.Append(name);
			sb.Append(": ");
			sb.Append(EncodeWord(value));
			sb.Append("\r\n");
		}

		/// <summary>
		/// Text that is not ASCII becomes one RFC 2047 encoded word (UTF-8, base64); a quoted
		/// phrase loses its quotes, which an encoded word may not stand in.
		/// </summary>
		private static string EncodeWord(string value)
		{
			foreach (char ch in value)
			{
				if (ch >= 0x80 || ch < 0x20)
				{
					if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
						value = value.Substring(1, value.Length - 2);
					return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
				}
			}
			return value;
		}
	}
}
