using System;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Lanvadex.JaltenorLib
{
	/// <summary>
	/// A StringDictionary that XmlSerializer can read and write, stored as Pair elements with Name
	/// and Value attributes.
	/// </summary>
	public class SerializableStringDictionary : StringDictionary, IXmlSerializable {
		public XmlSchema GetSchema() {
			return null;
		}

		public void ReadXml(XmlReader reader) {
			// An empty wrapper has no end tag to look for: step past it.
			if (reader.IsEmptyElement) {
				reader.Read();
				return;
			}
			// Stops at the end tag named after this type, so the wrapping element has to carry the
			// class name, and steps past it. A Pair without a Name throws FormatException.
			while (reader.Read() && (reader.NodeType != XmlNodeType.EndElement || reader.LocalName != this.GetType().Name)) {
				if (reader.NodeType != XmlNodeType.Element) continue;
				var key = reader["Name"];
				if (key == null) {
					throw new FormatException();
				}

				var value = reader["Value"];
				this[key] = value;
			}
			reader.Read();
		}

		public void WriteXml(XmlWriter writer) {
			foreach (var key in this.Keys) {
				writer.WriteStartElement("Pair");
				writer.WriteAttributeString("Name", (string)key);
				writer.WriteAttributeString("Value", this[(string)key]);
				writer.WriteEndElement();
			}
		}
	}
}
