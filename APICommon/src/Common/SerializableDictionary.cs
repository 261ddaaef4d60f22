/*
 * Lets a Dictionary go through XmlSerializer by writing each entry as an item element that wraps a
 * key element and a value element. Each key and value is handled by an XmlSerializer of its own
 * type. ReadXml expects exactly the layout WriteXml produces.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace APICommon.Common
{
    /// <summary>
    /// A Dictionary that XmlSerializer can write and read: each entry is an item element holding a
    /// key and a value element.
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // An empty element like "<dictionary/>" has no end tag, so reading past it would
            // consume the parent's content.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty) return;

            // This assumes the items are the only children of the root; anything else breaks the
            // ReadStartElement calls.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // The indexer is used, so a duplicate key later in the XML overwrites the earlier
                // one instead of throwing.
                this[key] = value;
                reader.ReadEndElement();
                // Skips whitespace between items so the end-element check sees the next real node.
                reader.MoveToContent();
            }
            // Consumes the closing tag of the dictionary element itself.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // The serializer has already opened the root element, so only the items are written
            // here.
            foreach (var key in Keys)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, this[key]);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
