/*
 * Turns a space-separated search string into a filter expression over the title column: a row must
 * contain at least one plain word and none of the words prefixed with a minus. Setting Text trims
 * the value, splits it into the match and exclude lists, and rebuilds Expression straight away, so
 * Expression always reflects the current Text.
 */
using System;
using System.Collections;
using System.Text;

namespace RalneRo.Core
{
	public class FilterCriteria
	{
		private string _text;
		private string[] Matches;
		private string[] Excludes;
		private string _expression;

		public FilterCriteria() : this("")
		{
		}

		public FilterCriteria(string text)
		{
			Text = text;
		}

		public string Text
		{
			get { return _text; }
			set {
				string val = value!=null ? value.Trim(): "";
					
				// Because _text starts null, the constructor's empty string still gets parsed, so
				// Matches and Excludes are never null.
				if( _text == val )
					return;

				_text = val;
				Parse(_text);
			}
		}

		private void Parse(string text)
		{
			ArrayList m = new ArrayList();
			ArrayList e = new ArrayList();

			if( text!=null && text!="" )
			{
				// Splits on both ASCII and ideographic spaces; a lone minus is ignored.
				foreach( string w in text.Split(' ','\u3000') )
				{
					string s = w.Trim();

					if( s.Length == 0 )
						continue;

					if( s == "-" )
						continue;

					if( s[0] == '-' )
						e.Add( s.Substring(1) );
					else
						m.Add( s );
				}
			}

			Matches = (string[]) m.ToArray(typeof(string));
			Excludes = (string[]) e.ToArray(typeof(string));

			RebuildExpression();
		}

		public string Expression 
		{
			get { return _expression; }
		}

		private void RebuildExpression()
		{
			StringBuilder sb = new StringBuilder((Matches.Length+Excludes.Length)*32);
			AppendExpression(sb);
			_expression = sb.ToString();
		}

		/// <summary>
		/// Doubles single quotes and wraps the wildcard and bracket characters in brackets, so each
		/// word is matched literally.
		/// </summary>
		private static string EscapeLike(string word)
		{
			StringBuilder sb = new StringBuilder(word.Length + 8);
			foreach( char c in word )
			{
				if( c == '\'' )
					sb.Append("''");
				else if( c == '*' || c == '%' || c == '[' || c == ']' )
					sb.Append('[').Append(c).Append(']');
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// For "news -sport" this builds ((title LIKE '%news%')AND title NOT LIKE '%sport%'); the
		/// %') written after the excludes also closes the opening parenthesis.
		/// </summary>
		private void AppendExpression(StringBuilder filter)
		{
			int excount = Excludes.Length;
			if( excount>0 )
				filter.Append("(");

			string conj = "";

			// NOTE: have to exclude category, since it is null now.
			if( Matches.Length>0 )
			{
				conj = "(";
				foreach( string w in Matches )
				{
					filter.Append(conj);
					filter.Append("title LIKE '%");
					filter.Append(EscapeLike(w));
					conj = "%'OR ";
				}
				filter.Append("%')");

				conj = "AND ";
			}

			if( excount > 0 )
			{
				foreach( string w in Excludes )
				{
					filter.Append(conj);
					filter.Append("title NOT LIKE '%");
					filter.Append(EscapeLike(w));
					conj = "%'AND ";
				}
				filter.Append("%')");
			}
		}
	}
}
