/*
 * A string-keyed bag of objects that XmlSerializer can write and read by delegating to a
 * SerializableDictionary; the indexer returns null for a missing name and adds or overwrites on
 * set.
 */
using System.Xml;
using System.Xml.Serialization;

namespace EldeTor.Licensing.Utils
{
    [XmlRoot("PropertyBag")]
    public class PropertyBag : IXmlSerializable
    {
        SerializableDictionary<string, object> propertyCollection = new SerializableDictionary<string, object>();

        public object this[string Name]
        {
            get
            {
                if (propertyCollection.ContainsKey(Name))
                    return propertyCollection[Name];
                return null;
            }

            set
            {
                propertyCollection[Name] = value;
            }
        }
        public int Count { get { return propertyCollection.Count; } }

        public System.Xml.Schema.XmlSchema GetSchema() { return null; }
        public void ReadXml(XmlReader reader)
        {
            // A fresh dictionary makes reading replace, not merge into, the current contents.
            propertyCollection = new SerializableDictionary<string, object>();
            propertyCollection.ReadXml(reader);
        }
        public void WriteXml(XmlWriter writer)
        {
            propertyCollection.WriteXml(writer);
        }
    }
}
