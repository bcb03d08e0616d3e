/*
 * Turns exceptions into cleaned diagnostic records that carry a domain-prefixed code, user-facing
 * advice and native error detail, and writes each new record as a JSON file. From runs Describe
 * once per exception object and caches the result in a weak table. UserMessage registers the
 * record in a small in-memory index and appends its id to the text, and ForMessage later parses
 * that id to get the record back. MaintenanceResult serializes a record behind a one-line header,
 * and MaintenanceFailure parses that text back into an exception tied to the same record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public sealed class ErrorDiagnostic
    {
        /// <summary>
        /// Ties each exception object to its record without keeping the exception alive, so
        /// repeated From calls on the same exception reuse one record and one diagnostic id.
        /// </summary>
        private static readonly ConditionalWeakTable<Exception, ErrorDiagnostic> Records = new ConditionalWeakTable<Exception, ErrorDiagnostic>();
        /// <summary>
        /// Maps diagnosticId to record; only UserMessage fills it and only ForMessage reads it, and
        /// it is emptied entirely once it holds 100 entries, so an older id can stop resolving.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ErrorDiagnostic> Recent = new ConcurrentDictionary<string, ErrorDiagnostic>();
        public int schemaVersion { get; set; } = 1;
        public string code { get; set; } = "";
        /// <summary>
        /// Format N gives 32 lowercase hex digits, the exact shape that the id patterns in
        /// ForMessage, DisplayMessage and MaintenanceFailure match.
        /// </summary>
        public string diagnosticId { get; set; } = Guid.NewGuid().ToString("N");
        public string timestamp { get; set; } = DateTimeOffset.UtcNow.ToString("O");
        public string product { get; set; } = "platform";
        public string version { get; set; } = typeof(ErrorDiagnostic).Assembly.GetName().Version?.ToString() ?? "unknown";
        public string operation { get; set; } = "";
        public string stage { get; set; } = "";
        public string cause { get; set; } = "";
        public string userDetail { get; set; } = "";
        public string nativeCode { get; set; } = "";
        /// <summary>
        /// Default advice, kept for any code that Describe gives no specific action.
        /// </summary>
        public string action { get; set; } = "查看具体原因；涉及打印和收款时先核对结果，再决定是否重试。可复制本提示或导出诊断交给支持人员。";
        public string stack { get; set; } = "";
        public string installationContext { get; set; } = "";
        public static ErrorDiagnostic ForMessage(string message)
        {
            // Looks for the id marker that UserMessage and ToString append; a null message is
            // treated as empty.
            Match match = Regex.Match(message ?? "", "诊断编号：([a-f0-9]{32})");
            ErrorDiagnostic result;
            // Returns null when there is no marker or the id is not in Recent, for example after
            // Recent was cleared or when the record came through From and UserMessage was never
            // called on it.
            return match.Success && Recent.TryGetValue(match.Groups[1].Value, out result) ? result : null;
        }
        public static string DisplayMessage(string message)
        {
            // Removes the marker and any whitespace before it, including the newline that
            // UserMessage adds.
            return Regex.Replace(message ?? "", "\\s*诊断编号：[a-f0-9]{32}", "");
        }
        public string UserMessage()
        {
            // Registering here is a side effect of building the message; clearing everything at
            // 100 bounds memory rather than evicting one old entry.
            if (Recent.Count >= 100) Recent.Clear();
            Recent[diagnosticId] = this;
            string message;
            // Checks run in order on the code suffix and the first hit wins, so AUTH codes get the
            // account text only when no earlier suffix such as 0001 or 0002 matched. Because &&
            // binds tighter than ||, 0002 counts as a download failure only under the DOWNLOAD
            // prefix: a code ending -DOWNLOAD-0002 gets the network text, while -PLATFORM-0002
            // gets the timeout text.
            if (code.EndsWith("0013"))
                message = userDetail;
            else if (code.EndsWith("0007")) message = "更新会话已结束，请重新点击一键更新；已完成的软件会跳过。";
            else if (code.EndsWith("0001")) message = "操作已取消，需要时可再次点击继续。";
            else if (code.EndsWith("0010")) message = "系统组件尚未就绪，请完成组件安装后重试；需要管理员授权时会单独提示。";
            else if (code.EndsWith("0011")) message = "安装路径过长或不可用，请选择更短的目录后重试。";
            else if (code.EndsWith("0012")) message = "Windows 应用控制策略阻止软件运行，请发送错误报告联系支持；原安装和数据已保留。";
            else if (code.EndsWith("0008") || code.EndsWith("0002") && code.StartsWith("OBLETIX-DOWNLOAD-")) message = "下载未完成，请检查网络后重试；已校验内容会继续复用。";
            else if (code.EndsWith("0002")) message = "连接超时，请稍后重试；已完成的操作会保留。";
            else if (code.StartsWith("OBLETIX-AUTH-")) message = "账号连接暂不可用，请重新打开平台后重试。";
            else if (code.EndsWith("0003")) message = "暂时无法访问所需目录或资源，请检查权限后重试。";
            else if (code.EndsWith("0004")) message = "所需文件不存在，请通过平台修复后重试。";
            else if (code.EndsWith("0005")) message = string.IsNullOrWhiteSpace(userDetail) ? "磁盘空间不足，请释放安装盘和缓存盘空间后重试；原安装和下载内容保留。" : userDetail;
            else if (code.EndsWith("0006")) message = "软件或文件仍在使用，请正常退出对应软件后点击重试。";
            else message = "操作暂未完成，请重试；若仍失败，请导出诊断交给支持人员。";
            // The id marker on its own line is what ForMessage looks up and DisplayMessage strips.
            return message + "\n诊断编号：" + diagnosticId;
        }
        public bool IsInsufficientDiskSpace
        {
            // True for any code ending 0005, whether Describe chose it from the space maintenance
            // kind or from native code 112 or 39.
            get { return code.EndsWith("0005"); }
        }
        /// <summary>
        /// Dictionary taken from exception Data; when it is present, MaintenanceResult works on a
        /// cleaned copy and may drop its events entry.
        /// </summary>
        public Dictionary<string, object> applicationControl { get; set; }

        /// <summary>
        /// Applies four redactions in order and then cuts the result to maximumLength characters;
        /// null becomes empty. Query text runs from ? or &amp; up to whitespace, # or a quote, so
        /// x?t=1&amp;u=2 becomes x?[REDACTED] in a single match. Secret-named keys followed by : or
        /// = lose their quoted or bare value, and a Users folder segment on any drive is rewritten
        /// to C:\Users\[USER].
        /// </summary>
        public static string Clean(string value, int maximumLength = 8192)
        {
            string result = value ?? "";
            result = Regex.Replace(result, @"Bearer\s+[^\s""',;]+", "Bearer [REDACTED]", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"([?&])[^\s#""']*", "$1[REDACTED]");
            result = Regex.Replace(result, @"([""']?(?:password|passwd|token|access_token|refresh_token|authorization|cookie|secret|api[_-]?key)[""']?\s*[:=]\s*)(?:""[^""]*""|'[^']*'|[^\s,;}]+)", "$1[REDACTED]", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"[A-Z]:\\Users\\[^\\\s]+", @"C:\Users\[USER]", RegexOptions.IgnoreCase);
            return result.Length <= maximumLength ? result : result.Substring(0, maximumLength);
        }
        public static ErrorDiagnostic From(Exception error, string domain = "PLATFORM", string operation = "unknown", string stage = "request")
        {
            // The factory runs only when the exception has no record yet, so later calls ignore
            // their domain, operation and stage, and Save writes one file per exception.
            return Records.GetValue(error, _ =>
            {
                var result = Describe(_, domain, operation, stage);
                Save(result);
                return result;
            });
        }
        public string MaintenanceResult()
        {
            // Without applicationControl the record is serialized as it stands, with no field
            // limits applied.
            ErrorDiagnostic value = this;
            if (applicationControl != null)
            {
                // Per-field limits bound the payload; diagnosticId is copied unchanged so that it
                // still matches the id pattern MaintenanceFailure checks.
                value = new ErrorDiagnostic
                {
                    schemaVersion = schemaVersion,
                    code = Clean(code, 64),
                    diagnosticId = diagnosticId,
                    timestamp = Clean(timestamp, 64),
                    product = Clean(product, 64),
                    version = Clean(version, 64),
                    operation = Clean(operation, 256),
                    stage = Clean(stage, 256),
                    cause = Clean(cause, 2048),
                    userDetail = Clean(userDetail, 500),
                    nativeCode = Clean(nativeCode, 256),
                    action = Clean(action, 512),
                    stack = Clean(stack, 4096),
                    installationContext = Clean(installationContext, 1024),
                    // Never mutate the caller's diagnostic.
                    applicationControl = new Dictionary<string, object>(applicationControl)
                };
            }
            string serialized = Serialize(value);
            // Only the application-control payload is shrunk: past 61440 UTF-8 bytes its events
            // entry is dropped, a status records why, and the copy is serialized again.
            if (value.applicationControl != null &&
                System.Text.Encoding.UTF8.GetByteCount(serialized) > 61440)
            {
                value.applicationControl.Remove("events");
                value.applicationControl["eventReadStatus"] = "transport-size-limit";
                serialized = Serialize(value);
            }
            // MaintenanceFailure requires this exact header line before it parses the JSON.
            return "OBLETIX-DIAGNOSTIC/1\n" + serialized;
        }
        private static string Serialize(ErrorDiagnostic record)
        {
            return new JavaScriptSerializer().Serialize(record);
        }
        public static Exception MaintenanceFailure(string result, int exitCode)
        {
            // Accepts only text with the exact header and at most 65536 characters; anything else,
            // including JSON that fails to parse below, falls through to a plain exception.
            if (result.StartsWith("OBLETIX-DIAGNOSTIC/1\n", StringComparison.Ordinal) && result.Length <= 65536)
            {
                try
                {
                    var value = new JavaScriptSerializer().Deserialize<ErrorDiagnostic>(result.Substring("OBLETIX-DIAGNOSTIC/1\n".Length));
                    // Only a schema 1 record with an INSTALL-domain four-digit code and a
                    // 32-hex-digit id is turned into a linked exception.
                    if (value != null && value.schemaVersion == 1 &&
                        Regex.IsMatch(value.code, "^OBLETIX-INSTALL-\\d{4}$") &&
                        Regex.IsMatch(value.diagnosticId, "^[a-f0-9]{32}$"))
                    {
                        // The message is the record's labelled text, and the Records entry makes a
                        // later From on this exception return the parsed record instead of
                        // describing it again.
                        var converted = new InvalidOperationException(value.ToString());
                        Records.Add(converted, value);
                        Save(value);
                        return converted;
                    }
                }
                catch { }
            }
            // A blank result reports only the exit code; any other text is redacted and capped at
            // 8192 characters.
            return new InvalidOperationException(string.IsNullOrWhiteSpace(result)
                ? "印广云维护操作未完成（退出代码 " + exitCode + "）。"
                : Clean(result));
        }
        /// <summary>
        /// Maps an exception to a OBLETIX-domain-code record; the first matching rule in the chain
        /// wins.
        /// </summary>
        public static ErrorDiagnostic Describe(Exception error, string domain, string operation, string stage)
        {
            Exception raw = error.GetBaseException();
            // Classification uses the innermost exception; native is the Win32 error for a
            // Win32Exception, otherwise the low 16 bits of HResult, e.g. 0x80070020 & 0xFFFF = 32,
            // which selects 0006.
            int native = raw is System.ComponentModel.Win32Exception win32 ? win32.NativeErrorCode : raw.HResult & 65535;
            // A maintenance kind on the outer exception wins over one on the base exception; a
            // missing entry becomes an empty string.
            string maintenance = Convert.ToString(error.Data["maintenanceFailureKind"] ?? raw.Data["maintenanceFailureKind"]);
            // Rules are tried from top to bottom and the first true one wins. A true
            // updateBatchUnavailable flag beats everything, cancellation beats the policy and
            // maintenance kinds, and maintenance kinds beat the generic exception-type and
            // native-code checks. When nothing matches, the code is 0099.
            string shortCode =
                error.Data.Contains("updateBatchUnavailable") &&
                (error.Data["updateBatchUnavailable"] is bool available) && available ? "0007" :
                error is OperationCanceledException || raw is OperationCanceledException || native == 1223 ? "0001" :
                raw is System.ComponentModel.Win32Exception && (native == 4551 || native == 1260) ? "0012" :
                maintenance == "newer-installed" ? "0013" :
                maintenance == "space" ? "0005" :
                maintenance == "path" || raw is PathTooLongException ? "0011" :
                maintenance == "occupied" || maintenance == "in-use" ? "0006" :
                maintenance == "prerequisite" || stage.IndexOf("prerequisite", StringComparison.OrdinalIgnoreCase) >= 0 ? "0010" :
                IsNetworkFailure(error) ? "0008" :
                raw is TimeoutException ? "0002" :
                raw is UnauthorizedAccessException || native == 5 ? "0003" :
                raw is System.IO.FileNotFoundException || raw is DirectoryNotFoundException ? "0004" :
                native == 112 || native == 39 ? "0005" :
                native == 32 || native == 33 ? "0006" : "0099";
            // Unknown domains are folded into PLATFORM so every code has a known prefix.
            if (!Regex.IsMatch(domain, "^(PLATFORM|INSTALL|UPDATE|DOWNLOAD|TRUST|RUNTIME|AUTH|PHOTO|CDR|ERP|PRINT)$")) domain = "PLATFORM";
            // userDetail keeps a message only for the space and newer-installed kinds, taken from
            // whichever exception's own Data set the kind. nativeCode prefers an explicit exit
            // code, otherwise it holds the type name, the HResult in eight hex digits and the
            // Win32 number. applicationControl is null unless Data holds that exact dictionary
            // type.
            ErrorDiagnostic result = new ErrorDiagnostic
            {
                product = domain == "PRINT" ? "file-print-assistant" : "dalvolor-platform",
                code = "OBLETIX-" + domain + "-" + shortCode,
                operation = Clean(operation),
                stage = Clean(stage),
                cause = Clean(error.Message + (raw == error ? "" : "\n底层原因：" + raw.Message)),
                userDetail = (maintenance == "space" || maintenance == "newer-installed") ? Clean(Equals(error.Data["maintenanceFailureKind"], maintenance) ? error.Message : raw.Message, 500) : "",
                nativeCode = error.Data.Contains("nativeExitCode") ? Clean(Convert.ToString(error.Data["nativeExitCode"])) : raw.GetType().Name + " / 0x" + raw.HResult.ToString("X8") + (raw is System.ComponentModel.Win32Exception ? " / Win32=" + native : ""),
                installationContext = raw.Data.Contains("installationContext") ? Clean(Convert.ToString(raw.Data["installationContext"])) : "",
                stack = Clean(error.ToString()),
                applicationControl = (raw.Data["applicationControl"] ?? error.Data["applicationControl"]) as Dictionary<string, object>
            };
            // Actions follow their own priority: the DOWNLOAD domain gets the network action for
            // any code not matched before that branch, AUTH and INSTALL get their advice only when
            // no earlier branch matched, and 0002 or 0099 elsewhere keep the default.
            if (shortCode == "0001") result.action = "需要时再次点击继续；已下载内容保留。普通软件维护无需管理员授权，系统组件另行提示。";
            else if (shortCode == "0005") result.action = "释放安装盘和缓存盘的可用空间后重试；原安装、业务数据及已校验下载保留。";
            else if (shortCode == "0006") result.action = "从对应软件窗口或托盘正常退出，再点击重试；不要结束其他软件或删除业务数据。";
            else if (shortCode == "0007") result.action = "重新点击一键更新取得新会话；已经完成的软件跳过，已校验的下载继续复用。";
            else if (shortCode == "0008" || domain == "DOWNLOAD") result.action = "检查网络后点击重试；已校验的内容继续复用，无需重新安装平台。";
            else if (shortCode == "0010") result.action = "按平台提示完成系统组件安装，需要时仅授权该组件；如提示重启，请先保存工作并重启电脑。";
            else if (shortCode == "0011") result.action = "在安装位置中选择可用的较短目录后重试；不要移动或删除原安装与业务数据。";
            else if (shortCode == "0013") result.action = "继续使用现有版本；如需修复，请使用不低于已安装版本的对应渠道完整安装包，无需卸载或删除数据。";
            else if (shortCode == "0012") result.action = "请发送错误报告，由支持人员核对被阻止文件和系统策略；受管理的电脑请联系管理员。不要反复安装或关闭系统保护，原安装和业务数据保留。";
            else if (domain == "AUTH") result.action = "重新打开平台恢复账号连接后重试；不必卸载软件或清理账号数据。";
            else if (shortCode == "0003") result.action = "确认安装或缓存目录可写且未被安全软件拦截后重试；无需关闭签名和完整性保护。";
            else if (domain == "INSTALL") result.action = "查看具体原因后重试；仍失败时导出诊断交给支持人员，已安装的软件和业务数据保留。";
            return result;
        }
        private static bool IsNetworkFailure(Exception error)
        {
            // Walks the whole InnerException chain from the outer exception, so a wrapped HTTP or
            // web failure at any depth counts.
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is System.Net.Http.HttpRequestException || current is System.Net.WebException) return true;
            }
            return false;
        }
        private static void Save(ErrorDiagnostic record)
        {
            // Every failure is swallowed, so recording a diagnostic does not throw into the
            // caller's error handling.
            try
            {
                // One JSON file per diagnostic id, under the user's local application data folder.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", "diagnostics", "errors");
                Directory.CreateDirectory(directory);
                string text = new JavaScriptSerializer().Serialize(record);
                File.WriteAllText(Path.Combine(directory, record.diagnosticId + ".json"), text);
                var files = new DirectoryInfo(directory).GetFiles("*.json");
                // Sorted newest first by write time, so the files from index 100 on are the oldest
                // and are deleted one by one, leaving at most 100.
                Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = 100; i < files.Length; i++) try { files[i].Delete(); } catch { }
            }
            catch { }
        }
        public override string ToString()
        {
            // Labelled multi-line text that ends with the same id marker UserMessage uses;
            // MaintenanceFailure uses it as the exception message.
            return "错误码：" + code + "\n版本：" + version + "\n操作：" + operation + "\n步骤：" + stage + "\n原因：" + cause + "\n底层代码：" + nativeCode + "\n建议：" + action + "\n诊断编号：" + diagnosticId;
        }
    }
}
