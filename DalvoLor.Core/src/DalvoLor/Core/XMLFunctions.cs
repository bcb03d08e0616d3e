/*
 * Turns an object into an XML string with XmlSerializer.
 */
using System.Xml.Serialization;
using System.IO;

namespace DalvoLor.Core
{
    public class XMLFunctions
    {
        public static string XMLString(object obj)
        {
            // Uses the runtime type, so a null obj throws here.
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

    }
}
