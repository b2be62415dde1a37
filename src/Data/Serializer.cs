/*
 * Reads and writes whole objects as XML files through XmlSerializer; Load hands back an object the
 * caller must cast, and Save takes the XML layout from the runtime type of the object it is given.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace LanraRia.Data
{
    public static class Serializer
    {
        public static object Load(string path, Type type)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                XmlSerializer serializer = new XmlSerializer(type);
                // A DOCTYPE in the file makes loading throw, and no external resources are fetched
                // while reading.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var xmlReader = XmlReader.Create(reader, settings))
                {
                    return serializer.Deserialize(xmlReader);
                }
            }
        }

        public static void Save(string path, object o)
        {
            // FileMode.Create truncates an existing file, so every save replaces the whole
            // content.
            using (var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Write), System.Text.Encoding.UTF8))
            {
                XmlSerializer serializer = new XmlSerializer(o.GetType());
                serializer.Serialize(writer, o);
            }
        }
    }
}
