using System.Xml;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.XmlModels
{
    /// <summary>
    /// Reads the XML models with XmlSerializer.
    /// </summary>
    public static class XmlSerialized
    {
        /// <summary>
        /// Reads a T from a file path or file URI.
        /// </summary>
        public static T LoadFromFile<T>(string filePath)
        {
            using (XmlReader reader = XmlReader.Create(filePath))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
