/*
 * Wraps a Regex so that XmlSerializer stores only its pattern as element text. Options are never
 * written, so the ignore-case subclass restores IgnoreCase when reading. An empty element read
 * back becomes an empty pattern.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Text.RegularExpressions;

namespace MeldeTia
{
	public class SerializableRegex : IXmlSerializable
	{
		protected Regex _Regex;
		public override string ToString()
		{ return _Regex?.ToString() ?? "empty"; }

		public XmlSchema GetSchema()
		{
			return null;
		}

		public virtual void ReadXml(XmlReader reader)
		{
			_Regex = new Regex(reader.ReadElementContentAsString());
		}

		public void WriteXml(XmlWriter writer)
		{
			if (_Regex != null)
				writer.WriteString(_Regex.ToString());
		}

		/// <summary>
		/// Null input is matched as an empty string. With no pattern loaded, the result is null.
		/// </summary>
		public Match Match(string str)
		{
			if (str == null)
				str = "";
			return _Regex?.Match(str);
		}

		public Regex Regex { get { return _Regex; } }
	}

	public class SerializableRegexNocase : SerializableRegex
	{
		public override void ReadXml(XmlReader reader)
		{
			_Regex = new Regex(reader.ReadElementContentAsString(), RegexOptions.IgnoreCase);
		}
	}
}
