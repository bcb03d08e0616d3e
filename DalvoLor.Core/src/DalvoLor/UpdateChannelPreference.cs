using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// Stores each account's update channel in a JSON map keyed by the uppercase hex SHA-256 of the
    /// account id, so raw ids never appear in the file.
    /// </summary>
    public static class UpdateChannelPreference
    {
        private static string Key(string accountId)
        {
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(accountId))).Replace("-", "");
        }

        private static string PathName
        {
            get { return Path.Combine(PlatformLocations.LocalPlatformRoot, "update-preferences.json"); }
        }

        private static Dictionary<string, string> Read()
        {
            try
            {
                // A missing, unreadable or malformed file, or a JSON null, yields an empty map, so
                // every account falls back to "stable".
                return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(PathName)) ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        public static string Get(string accountId)
        {
            string channel;
            // Only "test" and "preview" are honoured on read; a blank account id, a missing entry
            // or any other stored value gives "stable".
            return !string.IsNullOrWhiteSpace(accountId) && Read().TryGetValue(Key(accountId), out channel) && (channel == "test" || channel == "preview") ? channel : "stable";
        }

        public static void Set(string accountId, string channel)
        {
            if (string.IsNullOrWhiteSpace(accountId) || !CatalogChannels.IsSupported(channel))
                throw new InvalidDataException("更新偏好无效。");
            // Read-modify-write keeps other accounts' entries; two concurrent writers can still
            // lose one update.
            var values = Read();
            values[Key(accountId)] = channel;
            CatalogSecurity.WriteEnvelopeAtomically(PathName, new JavaScriptSerializer().Serialize(values));
        }
    }
}
