/*
 * Turns objects into XML text and back with XmlSerializer, the form in which the adapter methods
 * hand back their replies; EventType lists the engine's event kinds.
 */
using System.IO;
using System.Xml.Serialization;

namespace Core
{
    public enum EventType
    {
        Search,
        Rooms,
        CheckRate,
        CancellationPolicy,
        PreBook,
        Book
    }

    public static class Common
    {
        /// <summary>
        /// XmlSerializer through a StringWriter, so the text starts with the utf-16 declaration.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The root element must match T's XML name or XmlSerializer throws
        /// InvalidOperationException, and a null string makes StringReader throw
        /// ArgumentNullException. The utf-16 declaration that Serialize writes reads back fine
        /// here, since a string reader has no bytes to decode.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
