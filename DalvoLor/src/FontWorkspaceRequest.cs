using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalvoLor
{
    /// <summary>
    /// Checks the parameters a font page sends with each font command against that command's field
    /// set. What the font core needs beyond them the host supplies itself: import paths from its own
    /// dialogs, the host id of the captured target, settings from a fresh export.
    /// </summary>
    internal static class FontWorkspaceRequest
    {
        private static readonly string[] None = new string[0];

        internal static void Validate(string method, Dictionary<string, object> parameters)
        {
            string[] optional = None;
            string[] required = method switch
            {
                "fonts.list" or "fonts.import" or "fonts.importFolder" or "fonts.selection"
                    or "categories.list" or "hosts.list" or "cloud.sync" => None,
                "fonts.apply" => new[] { "fontId" },
                "fonts.favorite" => new[] { "fontId", "favorite" },
                "fonts.preview" => new[] { "fontId", "text", "size" },
                "categories.create" => new[] { "name" },
                "categories.rename" => new[] { "categoryId", "name" },
                "categories.delete" => new[] { "categoryId" },
                "categories.assign" => new[] { "fontId", "categoryIds" },
                "backups.manage" => BackupFields(parameters, out optional),
                _ => throw new InvalidDataException("不支持的字体操作。")
            };
            if (required.Any(key => !parameters.ContainsKey(key)) || parameters.Keys.Any(key => !required.Contains(key) && !optional.Contains(key)))
                throw new InvalidDataException("字体操作参数无效。");
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                object value = parameter.Value;
                bool valid;
                switch (parameter.Key)
                {
                    case "fontId":
                    case "categoryId":
                        valid = IsId(value);
                        break;
                    case "categoryIds":
                        // A font belongs to at most the 256 categories the settings allow.
                        valid = value is IEnumerable ids && !(value is string) && !(value is IDictionary)
                            && ids.Cast<object>().Count() <= 256 && ids.Cast<object>().All(IsId);
                        break;
                    case "favorite":
                        valid = value is bool;
                        break;
                    case "size":
                        valid = value is int size && size >= 8 && size <= 200;
                        break;
                    case "text":
                        FontSettingsSnapshot.Text(value, 120, true);
                        valid = true;
                        break;
                    case "name":
                        // Names follow the 64-character category name rule; the settings window
                        // sends an empty backup name with actions on an existing backup.
                        FontSettingsSnapshot.Text(value, 64, method == "backups.manage");
                        valid = true;
                        break;
                    case "preview":
                        FontSettingsSnapshot.Preview(value);
                        valid = true;
                        break;
                    case "revision":
                        FontSettingsSnapshot.Integer(value);
                        valid = true;
                        break;
                    case "expectedAccountId":
                        FontSettingsSnapshot.Text(value, 256);
                        valid = true;
                        break;
                    case "id":
                        valid = value is string id && id.Length <= 36;
                        break;
                    default:
                        valid = true;
                        break;
                }
                if (!valid) throw new InvalidDataException("字体操作参数无效。");
            }
        }

        /// <summary>
        /// Every backup action but list names the account the page loaded; create and update carry
        /// the preview stored with the exported settings, and the actions on an existing backup its
        /// id and the revision the page showed. The other backup fields may come with any action, as
        /// the settings window reports id, name and revision with every request.
        /// </summary>
        private static string[] BackupFields(Dictionary<string, object> parameters, out string[] optional)
        {
            optional = new[] { "expectedAccountId", "id", "name", "revision", "preview" };
            return (parameters.TryGetValue("action", out object action) ? action as string : null) switch
            {
                "list" => new[] { "action" },
                "create" => new[] { "action", "expectedAccountId", "name", "preview" },
                "update" => new[] { "action", "expectedAccountId", "id", "revision", "preview" },
                "delete" or "download" => new[] { "action", "expectedAccountId", "id", "revision" },
                _ => throw new InvalidDataException("字体操作参数无效。")
            };
        }

        /// <summary>
        /// Font and category ids: 1 to 128 ASCII letters, digits, "_" or "-", as in the settings.
        /// </summary>
        private static bool IsId(object value)
        {
            return value is string text && Regex.IsMatch(text, "^[A-Za-z0-9_-]{1,128}\\z", RegexOptions.CultureInvariant);
        }
    }
}
