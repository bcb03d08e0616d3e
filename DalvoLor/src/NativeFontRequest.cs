/*
 * Checks a font channel request sent as JSON and returns the parsed dictionary when it passes.
 * After the size, nesting and account checks, each operation must carry exactly its own field set;
 * open needs a client window GUID and a decimal owner handle, and the other operations need a
 * window GUID. Read, release and execute also need a positive sequence number. Execute checks its
 * params by method: preference reads and saves are checked here and by NativeFontPreferences, and
 * every other method is passed to FontWorkspaceRequest.Validate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    internal static class NativeFontRequest
    {
        internal static Dictionary<string, object> Parse(string body, string account)
        {
            const int limit = 512 * 1024;
            if (string.IsNullOrEmpty(body) || body.Length > limit)
                throw new InvalidDataException("字体请求过大。");
            // A deeper nesting limit than the converter's allows structured execute parameters.
            var serializer = new JavaScriptSerializer { MaxJsonLength = limit, RecursionLimit = 12 };
            Dictionary<string, object> value = serializer.Deserialize<Dictionary<string, object>>(body)
                ?? throw new InvalidDataException("字体请求为空。");
            // Returns "" for a missing or non-string value, as the converter's Text helper does.
            Func<string, string> text = key => value.TryGetValue(key, out object item) && item is string s ? s : "";
            if (account.Length == 0 || text("expectedAccountId") != account)
                throw new UnauthorizedAccessException("字体账号已改变。");
            string operation = text("operation");
            // Each array lists every key the request must contain, the common ones included, so
            // only the count and a presence check are needed below.
            string[] fields = operation == "open"
                ? new[] { "operation", "expectedAccountId", "ownerWindow", "clientWindowId" }
                : operation == "close" ? new[] { "operation", "expectedAccountId", "windowId" }
                : operation == "execute" ? new[] { "operation", "expectedAccountId", "windowId", "sequence", "method", "params" }
                : operation == "read" ? new[] { "operation", "expectedAccountId", "windowId", "sequence", "offset" }
                : operation == "release" ? new[] { "operation", "expectedAccountId", "windowId", "sequence" }
                : throw new InvalidDataException("不支持的字体通道操作。");
            if (fields.Length != value.Count || fields.Any(field => !value.ContainsKey(field)))
                throw new InvalidDataException("字体通道字段无效。");
            if (operation == "open")
            {
                if (!Guid.TryParseExact(text("clientWindowId"), "N", out _))
                    throw new InvalidDataException("字体窗口会话编号无效。");
                // NumberStyles.None accepts digits only, with no sign or spaces; "0", "-5" and
                // values above long.MaxValue are rejected.
                if (!ulong.TryParse(text("ownerWindow"), NumberStyles.None, CultureInfo.InvariantCulture, out ulong owner)
                    || owner == 0 || owner > long.MaxValue)
                    throw new InvalidDataException("字体窗口无效。");
                return value;
            }
            if (!Guid.TryParseExact(text("windowId"), "N", out _))
                throw new InvalidDataException("字体窗口编号无效。");
            if (operation == "close") return value;
            // JavaScriptSerializer yields an int for small whole numbers, so a fractional or
            // string sequence fails this test.
            if (!(value["sequence"] is int sequence) || sequence < 1)
                throw new InvalidDataException("字体请求编号无效。");
            // The offset must fall on a chunk boundary below the transfer store's result limit.
            if (operation == "read" && (!(value["offset"] is int offset) || offset < 0 || offset >= NativeFontTransferStore.MaximumResultBytes || offset % NativeFontTransferStore.ChunkBytes != 0))
                throw new InvalidDataException("字体分块位置无效。");
            if (operation == "execute")
            {
                if (!(value["params"] is Dictionary<string, object> parameters))
                    throw new InvalidDataException("字体操作参数无效。");
                // The params object is serialized again so that its UTF-8 byte size is measured on
                // its own against the cap.
                if (Encoding.UTF8.GetByteCount(serializer.Serialize(parameters)) > 1048064)
                    throw new InvalidDataException("本次字体操作内容过多。");
                if (text("method") == "preferences.read")
                {
                    // A preference read takes an empty params object.
                    if (parameters.Count != 0) throw new InvalidDataException("字体偏好读取参数无效。");
                }
                else if (text("method") == "preferences.save")
                {
                    // A save needs exactly two keys: a positive integer expectedRevision and a
                    // preferences object, which is then checked entry by entry.
                    if (parameters.Count != 2 || !parameters.TryGetValue("expectedRevision", out object revision) || !(revision is int expected)
                        || expected < 1 || !parameters.TryGetValue("preferences", out object entries)
                        || !(entries is Dictionary<string, object> values))
                        throw new InvalidDataException("字体偏好保存参数无效。");
                    NativeFontPreferences.Validate(values);
                }
                else FontWorkspaceRequest.Validate(text("method"), parameters);
            }
            return value;
        }
    }
}
