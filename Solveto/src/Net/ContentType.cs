using System;
using System.Collections.Specialized;
using System.Text;
using Microsoft.Win32;

namespace Solveto.Net
{
	/// <summary>
	/// This class represents a MIME type.
	/// </summary>
	public class ContentType
	{
		#region Constructors
		/// <param name="text">the content type as a string, e.g. text/plain; charset="ISO8859-1"</param>
		public ContentType(string text)
		{
			this.Text = text;
			// "text/plain; charset=\"ISO8859-1\"" gives Type "text", SubType "plain" and charset
			// "\"ISO8859-1\"" with its quotes kept.
			string[] parts = Text.Split(';');
			TypeAndSubType = parts[0].Trim();
			int i = TypeAndSubType.IndexOf('/');
			// Requires a non-empty type before the slash; otherwise the whole string is the Type
			// and SubType stays null.
			if(i > 0)
			{
				Type = TypeAndSubType.Substring(0, i);
				SubType = TypeAndSubType.Substring(i+1);
			}
			else
				Type = TypeAndSubType;

			// Keys ignore case, so "Charset" is found as "charset"; a repeated name keeps the last
			// value.
			Parameters = new HybridDictionary(parts.Length-1, true);
			for(i=1; i<parts.Length; i++)
			{
				string s = parts[i].Trim();
				int j=s.IndexOf('=');
				// Text around '=' is not trimmed, so "charset = x" stores the key "charset ".
				if(j>0)
				{
					string name = s.Substring(0,j);
					string value = s.Substring(j+1);

					Parameters[name] = value;
				}
				else
					Parameters[s] = true;
			}
		}
		#endregion

		#region Fields
		/// <summary>The content type as a string, e.g. "text/plain; charset="ISO8859-1""</summary>
		public readonly string Text;
		/// <summary>"text/plain" in this case</summary>
		public readonly string TypeAndSubType;
		/// <summary>"text" in this case</summary>
		public readonly string Type;
		/// <summary>"plain" in this case</summary>
		public readonly string SubType;

		readonly HybridDictionary Parameters;
		#endregion

		#region Interface
		/// <returns>true if the ContentType's Type equals the given string, ignoring case</returns>
		public bool IsType(string type)
		{
			
			return 0==string.Compare(Type, type, true);
		}

		/// <returns>true if the ContentType's type and subtype equal the given string, ignoring case</returns>
		public bool Is(string typeAndSubType)
		{
			return 0==string.Compare(TypeAndSubType, typeAndSubType, true);
		}

		/// <returns>true if the ContentType's type and subtype compare to the given strings, ignoring case</returns>
		public bool Is(string type, string subtype)
		{
			return IsType(type) && 0==string.Compare(SubType, subtype, true);
		}

		public bool IsText { get { return IsType("text"); } }
		public bool IsPlainText { get { return Is("text/plain"); } }
		public bool IsHtml { get { return Is("text/html"); } }
		public bool IsXml { get { return Is("text/xml"); } }
		public bool IsImage { get { return IsType("image"); } }
		public bool IsAudio { get { return IsType("audio"); } }
		public bool IsVideo { get { return IsType("video"); } }
		public bool IsApplication { get { return IsType("application"); } }
		public bool IsMessage { get { return IsType("message"); } }
		public bool IsMultiPart { get { return IsType("multipart"); } }

		public string Extension { get { return GetRegistryValue("Extension"); } }

		string GetRegistryValue(string name)
		{
			// Returns null when the content type has no registry entry.
			RegistryKey k = OpenRegistryKey();
			if(k == null)
				return null;
			try
			{
				return (string)k.GetValue(name);
			}
			finally
			{
				k.Close();
			}
		}

		RegistryKey OpenRegistryKey()
		{
			// e.g. HKEY_CLASSES_ROOT\MIME\Database\Content Type\text/plain.
			return Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type\" + TypeAndSubType);
		}

		/// <returns>the value of the parameter with the given name, or NULL if not found</returns>
		public string this[string name] { get { return Parameters[name] as string; } }

		/// <returns>the value of the "charset" parameter</returns>
		public string CharSetName { get { return this["charset"]; } }

		/// <returns>the encoding named by the "charset" parameter, or NULL if there is none</returns>
		public Encoding Encoding
		{
			get
			{
				string part = CharSetName;
				if(part == null)
					return null;
					
				// Quotes are stripped because the parser keeps them; an unknown charset name makes
				// GetEncoding throw.
				return System.Text.Encoding.GetEncoding(part.Trim('"'));
			}
		}

		#endregion
	}
}
