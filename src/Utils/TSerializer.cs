using System.IO;
using System.Xml.Serialization;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Writes an object to an XML file.
    /// </summary>
    public class TSerializer<T>
    {
        public void Save(T obj, string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }
    }
}
