using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;

namespace Solveto.Xml
{
	/// <summary>
	/// Serializes XML as text through an identity stylesheet stored as an embedded resource.
	/// </summary>
	public class IdentityXslTransform
	{
		private IdentityXslTransform() {}

		public static XslTransform _Default;
		public static XslTransform Default
		{
			get
			{
				// Loaded lazily on first use, with no lock, so two threads may both load it; it is
				// published only once loaded.
				if (_Default == null)
				{
					Type type = typeof(IdentityXslTransform);
					// The resource name is resolved in the namespace of this type, so the file
					// must be embedded beside it.
					Stream stm = type.Assembly.GetManifestResourceStream(type, "Identity.xslt");
					if (stm == null) throw new FileNotFoundException("Identity.xslt not found");
					XmlReader xr = new XmlTextReader(stm);
					XslTransform xslt = new XslTransform();
					xslt.Load(xr);
					xr.Close();
					stm.Close();
					_Default = xslt;
				}
				return _Default;
			}
		}

		public static string ToString(XPathNavigator nav)
		{
			StringWriter sw = new StringWriter();
			Default.Transform(nav, null, sw);
			return sw.GetStringBuilder().ToString();
		}
	}
}
