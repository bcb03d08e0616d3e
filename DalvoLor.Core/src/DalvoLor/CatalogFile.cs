/*
 * Reads a UTF-8 JSON software catalog of up to 4194304 characters, throwing InvalidDataException
 * when deserialization yields null.
 */
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class CatalogFile
    {
        public static SoftwareCatalog Read(string path)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 };
            return serializer.Deserialize<SoftwareCatalog>(File.ReadAllText(path, Encoding.UTF8)) ?? throw new InvalidDataException("无法读取软件目录。");
        }
    }
}
