/*
 * Checks the shape of organizer requests that arrive as loose dictionaries, and cuts organizer
 * results down to listed fields before they are passed on. Validate checks the account, the
 * request id and the operation name, then hands the operation and payload to ValidatePayload.
 * ValidatePayload routes them to the exclusion checks, the version-2 patch checks or the full
 * nine-key settings check. Every rejection is a thrown exception rather than a return value, so
 * callers go on only when nothing throws. Project works separately on the outgoing side, building
 * new dictionaries that hold only the named keys and the wechat and qq sub-entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoLor
{
    /// <summary>Validates compact organizer bridge requests and projects allow-listed snapshots.</summary>
    public static class NativeOrganizerContract
    {
        /// <summary>
        /// Boolean switches a complete save must carry; together with output and filter they make
        /// up the nine keys required by ValidatePayload.
        /// </summary>
        private static readonly string[] Options = new[]
        {
            "images", "videos", "files", "groups", "whitelist", "autostart", "acceptTerms"
        };

        /// <summary>
        /// Keys allowed in a wechat source patch and copied from wechat settings entries in
        /// Project; filter is the only non-boolean one.
        /// </summary>
        private static readonly string[] WechatFields = new[]
        {
            "images", "videos", "files", "groups", "whitelist", "filter"
        };

        /// <summary>
        /// Keys allowed for a qq source; friendFilter and groupFilter are digit-list strings
        /// checked by ValidQqFilter, and the rest must be booleans.
        /// </summary>
        private static readonly string[] QqFields = new[]
        {
            "enabled", "images", "videos", "files", "groups", "whitelist",
            "friendFilter", "groupFilter"
        };

        /// <summary>
        /// Fields copied from the runtime group and from each of its wechat and qq entries in
        /// Project.
        /// </summary>
        private static readonly string[] RuntimeFields = new[]
        {
            "online", "retryable", "monitoring", "recovering", "status", "message", "pending", "pendingSummary"
        };

        public const int MaximumBodyCharacters = 131072;

        public static void Validate(Dictionary<string, object> message, string account)
        {
            // Reads a key as a string and yields an empty string when the key is missing or not a
            // string, so the checks below need no null handling.
            Func<string, string> text = key =>
            {
                object value;
                return message.TryGetValue(key, out value) && value is string item ? item : "";
            };
            // The account check runs first, so a request without an account is refused as
            // unauthorized before its shape is looked at.
            if (string.IsNullOrEmpty(account))
            {
                throw new UnauthorizedAccessException("请先登录晨帆平台。");
            }
            object payload = null;
            Guid requestId;
            // The request id must be exactly 32 hex digits with no hyphens (Guid format N), and
            // the operation must be one of the listed names; anything else fails before the
            // payload is read.
            if (!Guid.TryParseExact(text("organizerRequestId"), "N", out requestId) ||
                !new[]
                {
                    "open", "organizer-settings", "organizer-save", "organizer-open-folder",
                    "receiver-start", "receiver-stop", "receiver-retry",
                    "receiver-recover", "receiver-recover-cancel"
                }.Contains(text("operation")))
            {
                throw new InvalidDataException("整理请求无效。");
            }
            // A missing payload leaves null, which ValidatePayload accepts for most operations.
            message.TryGetValue("payload", out payload);
            ValidatePayload(text("operation"), payload);
        }

        public static void ValidatePayload(string operation, object payload)
        {
            if (operation == "organizer-exclusion-list" ||
                operation == "organizer-restore-contact" ||
                operation == "organizer-exclude-contact")
            {
                ValidateExclusionPayload(operation, payload);
                return;
            }
            // Only organizer-save and receiver-retry require a payload; for other operations null
            // means no arguments.
            if (payload == null && operation != "organizer-save" &&
                operation != "receiver-retry")
            {
                return;
            }
            var data = payload as Dictionary<string, object>;
            if (data == null)
            {
                throw new InvalidDataException("整理参数格式无效。");
            }
            if (operation != "organizer-save")
            {
                // An empty dictionary counts as no arguments, except for receiver-retry, which
                // then falls through and throws because it has no sourceScope.
                if (data.Count == 0 && operation != "receiver-retry") return;
                if (operation == "organizer-settings" ||
                    operation == "receiver-start" || operation == "receiver-stop" ||
                    operation == "receiver-retry" ||
                    operation == "receiver-recover" || operation == "receiver-recover-cancel")
                {
                    // Passes only when every key is sourceScope or schemaVersion, sourceScope is
                    // all, wechat or qq, and schemaVersion, if present, is a boxed int equal to 2.
                    // A long 2 fails the pattern. For example {sourceScope: "qq", schemaVersion:
                    // 2} passes, while {sourceScope: "qq", extra: 1} throws.
                    if (!data.Keys.Any(key =>
                            key != "sourceScope" && key != "schemaVersion") &&
                        ValidScope(data) &&
                        (!data.TryGetValue("schemaVersion", out object versionValue) ||
                            versionValue is int version && version == 2))
                    {
                        return;
                    }
                }
                // Reached by open and organizer-open-folder with any non-empty payload, and by the
                // listed operations whose keys or scope fail the check above.
                throw new InvalidDataException("整理操作不接受额外参数。");
            }
            // A schemaVersion key switches organizer-save to the partial-update form; without it
            // the payload must be a complete settings object.
            if (data.ContainsKey("schemaVersion"))
            {
                ValidatePatch(data);
                return;
            }
            // A complete save has exactly nine keys, the seven boolean Options plus output and
            // filter. Once those nine are found, the count test alone rules out any extra key.
            if (data.Count != 9 ||
                Options.Any(key => !data.TryGetValue(key, out object value) ||
                    !(value is bool)) ||
                !data.TryGetValue("output", out object output) || !ValidOutput(output) ||
                !data.TryGetValue("filter", out object filter) || !ValidFilter(filter))
            {
                throw new InvalidDataException("整理设置格式无效，请检查保存位置和联系人名单。");
            }
        }

        /// <summary>
        /// Checks the three exclusion operations, each with a fixed key count so that no unlisted
        /// key is accepted.
        /// </summary>
        private static void ValidateExclusionPayload(string operation, object payload)
        {
            var data = payload as Dictionary<string, object>;
            // Only called after the null check below, so data is non-null whenever it runs.
            string Text(string key) => data.TryGetValue(key, out object value) && value is string item ? item : "";
            if (data == null)
            {
                throw new InvalidDataException("停收参数无效。");
            }
            string source = Text("source");
            // Source must be one of three fixed names; a missing or non-string value becomes an
            // empty string through Text and fails here.
            bool validSource = source == "wechat" || source == "qq-friend" || source == "qq-group";
            string action = Text("action");
            string selectionToken = Text("selectionToken");
            string contactId = Text("contactId");
            bool valid;
            switch (operation)
            {
                case "organizer-exclusion-list":
                    // Listing accepts only an empty payload.
                    valid = data.Count == 0;
                    break;
                case "organizer-restore-contact":
                    // Needs two keys, source and contactId. The id is the six-character prefix
                    // followed by 32 hex digits, 6 + 32 = 38 characters, and Skip(6) checks only
                    // those 32.
                    valid = data.Count == 2 && validSource &&
                        contactId.Length == 38 &&
                        contactId.StartsWith("p009c_", StringComparison.Ordinal) &&
                        contactId.Skip(6).All(Uri.IsHexDigit);
                    break;
                default:
                    // The remaining operation accepts a resolve form or a select form. Resolve
                    // needs exactly five keys: action, source, a query of 1 to 256 characters, an
                    // int offset from 0 to 200000 and an empty filePaths collection. Select needs
                    // two keys: action and a 64-hex-digit selectionToken.
                    valid =
                        (action == "resolve" && validSource && data.Count == 5 &&
                            Text("query").Length > 0 && Text("query").Length <= 256 &&
                            data.TryGetValue("offset", out object offset) && offset is int offsetValue &&
                            offsetValue >= 0 && offsetValue <= 200000 &&
                            data.TryGetValue("filePaths", out object files) &&
                            files is System.Collections.ICollection collection &&
                            collection.Count == 0) ||
                        (action == "select" && data.Count == 2 &&
                            selectionToken.Length == 64 && selectionToken.All(Uri.IsHexDigit));
                    break;
            }
            if (!valid)
            {
                throw new InvalidDataException("停收参数无效。");
            }
        }

        /// <summary>
        /// Requires sourceScope to be present and to be all, wechat or qq; later code relies on
        /// this to cast sourceScope to string.
        /// </summary>
        private static bool ValidScope(Dictionary<string, object> data)
        {
            return data.TryGetValue("sourceScope", out object scope) &&
                scope is string item && (item == "all" || item == "wechat" || item == "qq");
        }

        /// <summary>
        /// Accepts only drive-letter absolute paths such as D:\Photos. A two-character D: fails,
        /// and so does a path that starts with backslashes. char.IsLetter also passes non-ASCII
        /// letters. Carriage return, line feed and NUL are refused anywhere in the string.
        /// </summary>
        private static bool ValidOutput(object value)
        {
            return value is string text && text.Length >= 3 && char.IsLetter(text[0]) &&
                text[1] == ':' && text[2] == '\\' &&
                text.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0;
        }

        /// <summary>
        /// Both limits apply: 12000 UTF-16 characters and 16000 UTF-8 bytes. For example, 6000 CJK
        /// characters stay under the character cap but take 18000 bytes and fail.
        /// </summary>
        private static bool ValidFilter(object value)
        {
            return value is string text && text.Length <= 12000 &&
                System.Text.Encoding.UTF8.GetByteCount(text) <= 16000 &&
                !text.Contains("\0");
        }

        /// <summary>
        /// Each line, after trimming, must be empty or hold up to 20 ASCII digits. Trim strips a
        /// trailing \r, so "12345\r\n\r\n 678" passes while "12a" fails. The cast is reached only
        /// after ValidFilter has confirmed a string.
        /// </summary>
        private static bool ValidQqFilter(object value)
        {
            return ValidFilter(value) && ((string)value)
                .Split('\n')
                .All(line =>
                {
                    string item = line.Trim();
                    return item.Length == 0 ||
                        item.Length <= 20 && item.All(character =>
                            character >= '0' && character <= '9');
                });
        }

        /// <summary>
        /// Checks a version-2 partial save: exactly schemaVersion, sourceScope and patch at top
        /// level, with a non-empty patch that uses only the listed keys. The schemaVersion indexer
        /// read works because the caller comes here only when that key exists.
        /// </summary>
        private static void ValidatePatch(Dictionary<string, object> data)
        {
            if (data.Count != 3 ||
                !(data["schemaVersion"] is int version) || version != 2 ||
                !ValidScope(data) ||
                !data.TryGetValue("patch", out object patchValue) ||
                !(patchValue is Dictionary<string, object> patch) || patch.Count == 0 ||
                patch.Keys.Any(key => key != "output" && key != "autostart" &&
                    key != "acceptTerms" && key != "receiveSource" && key != "sources" &&
                    key != "cleanup" && key != "retentionDays"))
            {
                throw new InvalidDataException("整理设置格式无效。");
            }
            foreach (var pair in patch)
            {
                // Because && binds tighter than ||, each clause reads as "key is X and its value
                // is invalid". Sources is the only allowed key not named here, so it passes this
                // loop and is checked afterwards. retentionDays must be an int from 1 to 3650.
                if (pair.Key == "output" && !ValidOutput(pair.Value) ||
                    pair.Key == "receiveSource" &&
                    !(pair.Value is string source &&
                        (source == "none" || source == "all" ||
                         source == "wechat" || source == "qq")) ||
                    pair.Key == "retentionDays" &&
                    !(pair.Value is int retention && retention >= 1 && retention <= 3650) ||
                    (pair.Key == "cleanup" || pair.Key == "autostart" ||
                     pair.Key == "acceptTerms") && !(pair.Value is bool))
                {
                    throw new InvalidDataException("整理设置格式无效。");
                }
            }
            // A patch without sources is complete once the scalar checks pass.
            if (!patch.TryGetValue("sources", out object sourcesValue))
            {
                return;
            }
            // At most two entries, matching the two possible sources.
            if (!(sourcesValue is Dictionary<string, object> sources) ||
                sources.Count == 0 || sources.Count > 2)
            {
                throw new InvalidDataException("整理来源格式无效。");
            }
            // The cast works because ValidScope has already confirmed a string.
            string scope = (string)data["sourceScope"];
            foreach (var pair in sources)
            {
                // Each source key must be wechat or qq and must fall inside the scope: with scope
                // wechat a qq entry throws, and with scope all both are allowed. Each entry must
                // also be a non-empty dictionary.
                if (pair.Key != "wechat" && pair.Key != "qq" ||
                    scope != "all" && scope != pair.Key ||
                    !(pair.Value is Dictionary<string, object> settings) ||
                    settings.Count == 0)
                {
                    throw new InvalidDataException("整理来源格式无效。");
                }
                string[] allowed = pair.Key == "wechat" ? WechatFields : QqFields;
                foreach (var setting in settings)
                {
                    // A setting fails if its key is not allowed for that source, if a filter
                    // string breaks its limits, or if any other key is not a bool. A qq entry
                    // carrying filter fails the allow-list first, because QqFields has no filter.
                    if (!allowed.Contains(setting.Key) ||
                        setting.Key == "filter" && !ValidFilter(setting.Value) ||
                        (setting.Key == "friendFilter" || setting.Key == "groupFilter") &&
                            !ValidQqFilter(setting.Value) ||
                        setting.Key != "filter" && setting.Key != "friendFilter" &&
                            setting.Key != "groupFilter" && !(setting.Value is bool))
                    {
                        throw new InvalidDataException("整理来源设置格式无效，请检查联系人名单。");
                    }
                }
            }
        }

        /// <summary>Copies only fields approved by the organizer renderer.</summary>
        public static Dictionary<string, object> Project(Dictionary<string, object> result, string operation = null)
        {
            // Copies only keys present in the source, so missing fields stay absent from the
            // output rather than appearing as null.
            Action<Dictionary<string, object>, Dictionary<string, object>, string[]> copy =
                (source, target, keys) =>
                {
                    foreach (string key in keys)
                    {
                        object value;
                        if (source.TryGetValue(key, out value)) target[key] = value;
                    }
                };
            var output = new Dictionary<string, object>();
            // Top-level status fields are copied for every operation, including a null or
            // unrecognized one.
            copy(result, output, new[] { "ok", "error", "disconnected", "resultUnknown", "sourceContractVersion" });
            // Exclusion results get their own projection and return early, so settings, runtime
            // and the source maps are not copied for them.
            if (operation == "organizer-exclusion-list" ||
                operation == "organizer-restore-contact" ||
                operation == "organizer-exclude-contact")
            {
                copy(result, output, new[] { "loading", "nextOffset", "qqUnavailable" });
                // Items and entries are projected the same way; a key whose value is not an IList
                // is skipped.
                foreach (string itemsKey in new[] { "items", "entries" })
                {
                    object itemsValue;
                    if (!result.TryGetValue(itemsKey, out itemsValue) ||
                        !(itemsValue is IList itemsSource))
                    {
                        continue;
                    }
                    var items = new List<Dictionary<string, object>>();
                    foreach (object value in itemsSource)
                    {
                        // Non-dictionary elements are dropped, so the projected list can be
                        // shorter than the source list.
                        if (!(value is Dictionary<string, object> item)) continue;
                        var projected = new Dictionary<string, object>();
                        copy(item, projected, new[] { "source", "displayName" });
                        object contactValue, tokenValue;
                        // contactId is kept only with the expected prefix, and selectionToken only
                        // as 64 hex digits. Other values are left out while the rest of the item
                        // is kept.
                        if (item.TryGetValue("contactId", out contactValue) &&
                            contactValue is string contactId &&
                            contactId.StartsWith("p009c_", StringComparison.Ordinal))
                        {
                            projected["contactId"] = contactId;
                        }
                        if (item.TryGetValue("selectionToken", out tokenValue) &&
                            tokenValue is string token && token.Length == 64 &&
                            token.All(Uri.IsHexDigit))
                        {
                            projected["selectionToken"] = token;
                        }
                        items.Add(projected);
                    }
                    output[itemsKey] = items;
                }
                return output;
            }
            // Settings and runtime are each rebuilt only when present as dictionaries.
            foreach (string groupName in new[] { "settings", "runtime" })
            {
                object groupValue;
                if (!result.TryGetValue(groupName, out groupValue) ||
                    !(groupValue is Dictionary<string, object> group)) continue;
                var projected = new Dictionary<string, object>();
                if (groupName == "settings")
                {
                    copy(group, projected, new[]
                    {
                        "output", "filter", "images", "videos", "files", "groups",
                        "whitelist", "autostart", "accepted", "receiveSource",
                        "cleanup", "retentionDays"
                    });
                }
                else
                {
                    copy(group, projected, RuntimeFields);
                }
                object sourcesValue;
                if (group.TryGetValue("sources", out sourcesValue) &&
                    sourcesValue is Dictionary<string, object> sources)
                {
                    var projectedSources = new Dictionary<string, object>();
                    foreach (string sourceName in new[] { "wechat", "qq" })
                    {
                        object sourceValue;
                        if (!sources.TryGetValue(sourceName, out sourceValue) ||
                            !(sourceValue is Dictionary<string, object> source)) continue;
                        // Runtime source entries use the runtime field list, and settings source
                        // entries use the per-source list, so a qq settings entry never carries
                        // filter.
                        string[] fields = groupName == "runtime" ? RuntimeFields :
                            sourceName == "wechat" ? WechatFields : QqFields;
                        var projectedSource = new Dictionary<string, object>();
                        copy(source, projectedSource, fields);
                        projectedSources[sourceName] = projectedSource;
                    }
                    // Sources is written even when neither wechat nor qq matched, giving an empty
                    // dictionary.
                    projected["sources"] = projectedSources;
                }
                output[groupName] = projected;
            }
            // Capability and result maps keep only wechat and qq, each cut to the matching field
            // list; other source names are dropped.
            foreach (string key in new[] { "sourceCapabilities", "sourceResults" })
            {
                object value;
                if (!result.TryGetValue(key, out value) ||
                    !(value is Dictionary<string, object> sourceMap)) continue;
                var projectedMap = new Dictionary<string, object>();
                foreach (string sourceName in new[] { "wechat", "qq" })
                {
                    object sourceValue;
                    if (!sourceMap.TryGetValue(sourceName, out sourceValue) ||
                        !(sourceValue is Dictionary<string, object> source)) continue;
                    var projected = new Dictionary<string, object>();
                    copy(source, projected, key == "sourceCapabilities"
                        ? new[]
                        {
                            "supported", "settings", "receive", "start", "stop",
                            "retry", "recover", "cancel", "reason"
                        }
                        : new[] { "ok", "error", "skipped", "reason" });
                    projectedMap[sourceName] = projected;
                }
                output[key] = projectedMap;
            }
            return output;
        }
    }
}
