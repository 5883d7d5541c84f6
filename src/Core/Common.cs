/*
 * Converts objects to XML text and back with an XmlSerializer built on each call; Serialize uses
 * the value's runtime type, so a null value throws.
 */
using System.IO;
using System.Xml.Serialization;

namespace Core
{
    public static class Common
    {
        public static string Serialize(object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
