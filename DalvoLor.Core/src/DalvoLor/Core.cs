/*
 * Holds plain data types for install state, catalog sources and account sessions, plus a monotonic
 * clock and native-side helpers for feedback screenshots, font preferences and font result
 * transfer. NativeFeedbackInput reads a JPEG named by a GUID under a root, rejects reparse points
 * anywhere along the path, and returns the image as a data URL. NativeFontPreferences stores a
 * JSON transaction of schemaVersion, revision and preferences. Save serializes writers through a
 * sibling .lock file, checks the expected revision, then swaps in a temp file.
 * NativeFontSettingsContract vets font settings messages, and NativeFontTransferStore buffers
 * per-sequence results for one account and window and hands them out in base64 chunks under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public sealed class ProductInstallState
    {
        public bool IsInstalled { get; set; }
        public bool IsManaged { get; set; }
        public bool IsLifecycleResidue { get; set; }
        public bool IsExternalManaged { get; set; }
        public int DetectedInstallCount { get; set; }
        public string ManagedStateRoot { get; set; } = "";
        public string InstalledVersion { get; set; } = "";
        public string ExecutablePath { get; set; } = "";
        public string InstallLocation { get; set; } = "";
    }

    public sealed class InstallProgressInfo
    {
        public double Percent { get; set; }
        public string Label { get; set; } = "";
        public string Detail { get; set; } = "";
    }

    public sealed class ProductViewState
    {
        public SoftwareProduct Product { get; set; } = new SoftwareProduct();
        public ProductInstallState InstallState { get; set; } = new ProductInstallState();
        /// <summary>
        /// ScriptIgnore keeps JavaScriptSerializer from writing this property when the view state
        /// is serialized.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public SoftwareCatalog CatalogSnapshot { get; set; }
        public ProductRoute Route { get; set; }
        public string PackageSizeLabel { get; set; } = "";
        public long? RequiredDownloadBytes { get; set; }
        public bool DownloadSizeUnavailable { get; set; }
    }

    public sealed class CatalogSource
    {
        public bool Enabled { get; set; }
        public string ReleasePolicyUrl { get; set; } = "";
        public string ManifestUrl { get; set; } = "";
        public string RsaPublicKeyXml { get; set; } = "";
        public string TestManifestUrl { get; set; } = "";
        public string TestRsaPublicKeyXml { get; set; } = "";
    }

    public static class CatalogChannels
    {
        public const string Stable = "stable";
        public const string Preview = "preview";
        public const string Test = "test";

        /// <summary>
        /// Only the three constants pass, compared ordinally and case-sensitively, so "Stable" or
        /// null is unsupported.
        /// </summary>
        public static bool IsSupported(string channel) { return channel == Stable || channel == Preview || channel == Test; }
        /// <summary>
        /// Returns the argument unchanged so a caller can validate inline; anything IsSupported
        /// rejects throws InvalidDataException.
        /// </summary>
        public static string Require(string channel) { if (!IsSupported(channel)) throw new System.IO.InvalidDataException("公开发行版只允许稳定版和预览版。"); return channel; }
    }

    public sealed class SignedCatalogEnvelope
    {
        public string Algorithm { get; set; } = "";
        public string Payload { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    public sealed class AccountProfile
    {
        public string Id { get; set; } = "";
        public string Username { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Name { get; set; } = "";
        public string QqNickname { get; set; } = "";
        public string Email { get; set; } = "";
        public bool QqBound { get; set; }
        public bool HasPassword { get; set; }
        public bool AccountDeletionAvailable { get; set; }
        public string PhotoLayoutDistributionChannel { get; set; } = "";
    }

    public sealed class AccountSession
    {
        public string Token { get; set; } = "";
        public AccountProfile Account { get; set; } = new AccountProfile();
    }

    /// <summary>
    /// Captures wall-clock time once and then advances it by elapsed ticks of a monotonic counter,
    /// so later changes to the system clock do not move UtcNow.
    /// </summary>
    public sealed class MonotonicRetryClock
    {
        readonly Func<long> timestamp;
        readonly DateTime origin;
        readonly long started;
        readonly long frequency;

        public MonotonicRetryClock() : this(() => DateTime.UtcNow, Stopwatch.GetTimestamp, Stopwatch.Frequency) { }

        public MonotonicRetryClock(Func<DateTime> utcNow, Func<long> timestamp, long frequency)
        {
            // All three inputs are required; a zero frequency would otherwise become a divisor in
            // UtcNow.
            if (utcNow == null || timestamp == null || frequency <= 0) throw new ArgumentException("Invalid retry clock.");
            this.timestamp = timestamp; this.frequency = frequency;
            origin = utcNow(); started = timestamp();
        }

        /// <summary>
        /// Elapsed ticks are clamped at zero so a counter that steps backwards yields origin, never
        /// an earlier time; with frequency 1000 and 2500 ticks elapsed, the result is origin plus
        /// 2.5 seconds.
        /// </summary>
        public DateTime UtcNow { get { return origin.AddSeconds(Math.Max(0L, timestamp() - started) / (double)frequency); } }
    }

    public static class NativeFeedbackInput
    {
        public static string ReadJpegDataUrl(string root, string id)
        {
            // The id must be exactly 32 hex digits with no hyphens ("N" format), which keeps
            // separators and ".." out of the file name built below.
            Guid parsed; if (!Guid.TryParseExact(id, "N", out parsed)) throw new InvalidDataException("截图输入编号无效。");
            string rootFull = Path.GetFullPath(root);
            string file = Path.Combine(rootFull, id + ".jpg");
            // Walks from the file up through every parent directory to the root; any existing
            // component flagged as a reparse point is rejected, and missing ones are skipped here
            // so the open below fails instead.
            FileSystemInfo cursor = new FileInfo(file);
            for (; cursor != null; cursor = (cursor as FileInfo) != null ? ((FileInfo)cursor).Directory : ((DirectoryInfo)cursor).Parent)
                if (cursor.Exists && (cursor.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("截图输入路径不能重定向。");
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Accepts 4 bytes, enough for the start and end markers, up to 6291456 bytes (6 ×
                // 1024 × 1024).
                if (input.Length < 4 || input.Length > 6291456) throw new InvalidDataException("单张图片不能超过 6 MB。");
                using (var memory = new MemoryStream())
                {
                    input.CopyTo(memory); byte[] bytes = memory.ToArray();
                    // Only the leading FF D8 and trailing FF D9 marker bytes are checked; the data
                    // between them is not parsed.
                    if (bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[bytes.Length - 2] != 0xFF || bytes[bytes.Length - 1] != 0xD9) throw new InvalidDataException("截图 JPEG 数据不完整。");
                    return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
                }
            }
        }
    }

    public sealed class NativeFontPreferences
    {
        const int MaximumBytes = 16384;
        readonly string path;
        /// <summary>
        /// The serializer's length cap equals the 16384-byte file cap, and nesting deeper than 8
        /// levels fails to deserialize.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 8 };

        /// <summary>
        /// The path is made absolute once so CheckPath can walk its full ancestry.
        /// </summary>
        public NativeFontPreferences(string path) { this.path = Path.GetFullPath(path); }

        /// <summary>
        /// When no file exists, defaults are written as revision 1 by calling Save with
        /// expectedRevision 0 and importLegacy true, which is the combination Save requires for a
        /// missing file.
        /// </summary>
        public Dictionary<string, object> InitializeOpaqueLegacy()
        {
            var result = Read();
            if (result == null) result = Save(new Dictionary<string, object> { { "previewText", "印广云字体预览 Aa 0123456789" }, { "previewSize", 28 }, { "syncEnabled", true }, { "topmost", false }, { "globalHotkey", false }, { "hotkey", "Alt+T" } }, 0, true);
            return result;
        }

        /// <summary>
        /// Accepts 4 to 6 keys drawn from the six fixed names; previewText, previewSize,
        /// syncEnabled and topmost are required, and globalHotkey and hotkey are optional. Returns
        /// a new ordinal-keyed copy with both optional keys filled in.
        /// </summary>
        public static Dictionary<string, object> Validate(Dictionary<string, object> value)
        {
            object rawText, rawSize, sync, topmost, global, hotkey;
            if (value.Count < 4 || value.Count > 6 || value.Keys.Any(key => key != "previewText" && key != "previewSize" && key != "syncEnabled" && key != "topmost" && key != "globalHotkey" && key != "hotkey") || !value.TryGetValue("previewText", out rawText))
                throw new InvalidDataException("字体偏好无效，请保留原设置后重试。");
            string text = rawText as string;
            // previewSize must be a boxed int, so a value the serializer produced as any other
            // numeric type is rejected.
            if (text == null || text.Length > 120 || text.Any(char.IsControl) || !value.TryGetValue("previewSize", out rawSize) || !(rawSize is int))
                throw new InvalidDataException("字体偏好无效，请保留原设置后重试。");
            int size = (int)rawSize;
            if (size < 8 || size > 200 || !value.TryGetValue("syncEnabled", out sync) || !(sync is bool) || !value.TryGetValue("topmost", out topmost) || !(topmost is bool) || (value.TryGetValue("globalHotkey", out global) && !(global is bool)) || (value.TryGetValue("hotkey", out hotkey) && !(hotkey is string)))
                throw new InvalidDataException("字体偏好无效，请保留原设置后重试。");
            var result = new Dictionary<string, object>(value, StringComparer.Ordinal);
            // globalHotkey becomes true only when present and true; an absent key becomes false.
            result["globalHotkey"] = value.TryGetValue("globalHotkey", out global) && Equals(global, true);
            result["hotkey"] = value.TryGetValue("hotkey", out hotkey) ? hotkey : "Alt+T";
            // Parse is called only to vet the hotkey string; its return value is not kept.
            FontHotkeyBinding.Parse((string)result["hotkey"]);
            return result;
        }

        /// <summary>
        /// Walks from the path up through GetDirectoryName until it runs out; entries that do not
        /// yet exist are skipped, so this works before the file is first created.
        /// </summary>
        static void CheckPath(string value)
        {
            for (var current = value; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("字体偏好路径不可重定向。");
        }

        /// <summary>
        /// Returns null when the file is absent, otherwise the transaction dictionary with its
        /// preferences replaced by the validated copy.
        /// </summary>
        public Dictionary<string, object> Read()
        {
            CheckPath(path);
            if (!File.Exists(path)) return null;
            // The share flags let another process write or delete the file while this read is in
            // progress.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // Two bytes is the smallest possible JSON object, "{}".
                if (file.Length < 2 || file.Length > MaximumBytes) throw new InvalidDataException("字体偏好文件大小无效。");
                byte[] bytes = new byte[(int)file.Length]; int position = 0;
                // Read may return fewer bytes than requested, so this loops; a zero return before
                // the buffer fills means the file shrank and the read fails.
                while (position < bytes.Length) { int count = file.Read(bytes, position, bytes.Length - position); if (count == 0) throw new EndOfStreamException(); position += count; }
                // The strict UTF-8 decoder throws on invalid bytes instead of substituting
                // replacement characters.
                var transaction = json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(bytes));
                object schema, revision, raw;
                Dictionary<string, object> rawPreferences;
                // Requires exactly three keys: schemaVersion 1 or 2, a revision that is an int of
                // at least 1, and a preferences object.
                if (transaction == null || transaction.Count != 3 || !transaction.TryGetValue("schemaVersion", out schema) || !(Equals(schema, 1) || Equals(schema, 2)) || !transaction.TryGetValue("revision", out revision) || !(revision is int) || (int)revision < 1 || !transaction.TryGetValue("preferences", out raw) || (rawPreferences = raw as Dictionary<string, object>) == null)
                    throw new InvalidDataException("字体偏好文件格式无效。");
                var preferences = Validate(rawPreferences);
                // Schema 1 migration: a hotkey of Ctrl+A with the global hotkey off becomes Alt+T
                // in memory only; the file stays at schema 1 until the next Save rewrites it.
                if (Equals(schema, 1) && Equals(preferences["globalHotkey"], false) && Equals(preferences["hotkey"], "Ctrl+A")) preferences["hotkey"] = "Alt+T";
                transaction["preferences"] = preferences;
                return transaction;
            }
        }

        public Dictionary<string, object> Save(Dictionary<string, object> preferences, int expectedRevision, bool importLegacy = false)
        {
            var valid = Validate(preferences);
            if (expectedRevision < 0) throw new InvalidDataException("字体偏好版本无效。");
            // The directory is created before the lock file is opened inside it, and the lock path
            // gets the same reparse check.
            CheckPath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); CheckPath(path + ".lock");
            // FileShare.None on the lock file means a second Save opening it while it is held
            // throws an IOException instead of interleaving writes.
            using (new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // A missing file counts as revision 0.
                var previous = Read(); int current = previous == null ? 0 : (int)previous["revision"];
                // Optimistic concurrency: if this window read revision 3 and another window has
                // since saved revision 4, expectedRevision 3 does not match and the save throws. A
                // missing file is accepted only with importLegacy.
                if (expectedRevision != current || previous == null && !importLegacy) throw new InvalidDataException("字体偏好尚未迁移或已在另一窗口修改，请重新打开。");
                // A schema 2 file whose stored values all equal the new ones is returned as is,
                // without bumping the revision. Schema 1 is always rewritten, which migrates it to
                // 2.
                if (previous != null && Equals(previous["schemaVersion"], 2) && valid.All(pair => Equals(((Dictionary<string, object>)previous["preferences"])[pair.Key], pair.Value))) return previous;
                // Prevents current + 1 from overflowing below.
                if (current == int.MaxValue) throw new InvalidDataException("字体偏好版本已达上限。");
                var transaction = new Dictionary<string, object> { { "schemaVersion", 2 }, { "revision", current + 1 }, { "preferences", valid } };
                // The temp name is unique and sits beside the target, so Move and Replace operate
                // within one directory.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    byte[] bytes = new UTF8Encoding(false, true).GetBytes(json.Serialize(transaction));
                    // Flush(true) forces the bytes to disk before the file is swapped into place.
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                    CheckPath(path);
                    // Move handles the first write; Replace swaps over an existing file and keeps
                    // no backup.
                    if (previous == null) File.Move(temporary, path); else File.Replace(temporary, path, null);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                return transaction;
            }
        }
    }

    public static class NativeFontSettingsContract
    {
        /// <summary>
        /// Requires a signed-in account, N-format GUIDs for the request and window ids, and an
        /// operation of read, change or resolve; resolve also needs a mode of local or cloud. Only
        /// change has its payload checked.
        /// </summary>
        public static void Validate(Dictionary<string, object> message, string account)
        {
            if (string.IsNullOrEmpty(account)) throw new UnauthorizedAccessException("请先登录印广云。");
            string op = Text("operation"); Guid guid;
            if (!Guid.TryParseExact(Text("fontSettingsRequestId"), "N", out guid) || !Guid.TryParseExact(Text("fontWindowId"), "N", out guid) || !new[] { "read", "change", "resolve" }.Contains(op)) throw new InvalidDataException("字体设置请求无效。");
            if (op == "resolve" && !new[] { "local", "cloud" }.Contains(Text("mode"))) throw new InvalidDataException("请选择保留本机或云端设置。");
            if (op != "change") return;
            object rawText, rawSize, sync, global, hotkey;
            string text = message.TryGetValue("previewText", out rawText) ? rawText as string : null;
            // Uses the same text and size limits as NativeFontPreferences.Validate, but here
            // globalHotkey and hotkey are mandatory and topmost is not examined.
            if (text == null || text.Length > 120 || text.Any(char.IsControl) || !message.TryGetValue("previewSize", out rawSize) || !(rawSize is int) || (int)rawSize < 8 || (int)rawSize > 200 || !message.TryGetValue("syncEnabled", out sync) || !(sync is bool) || !message.TryGetValue("globalHotkey", out global) || !(global is bool) || !message.TryGetValue("hotkey", out hotkey)) throw new InvalidDataException("预览文字最长 120 字，字号须为 8–200 的整数。");
            string hotkeyText = hotkey as string;
            if (hotkeyText == null) throw new InvalidDataException("预览文字最长 120 字，字号须为 8–200 的整数。");
            FontHotkeyBinding.Parse(hotkeyText);

            // A missing or non-string value reads as "", which then fails the GUID and operation
            // checks above.
            string Text(string key) { object raw; return message.TryGetValue(key, out raw) && raw is string value ? value : ""; }
        }
    }

    public sealed class NativeFontTransferStore
    {
        /// <summary>
        /// The per-result cap is 33619968 bytes (32 MiB plus 64 KiB), chunks are 512 KiB, at most 4
        /// entries exist at once, and the total of completed entries is capped at 64 MiB.
        /// </summary>
        public const int MaximumResultBytes = 33619968, ChunkBytes = 524288, MaximumEntries = 4, MaximumBufferedBytes = 67108864;
        /// <summary>
        /// A completed result is dropped 120 seconds after it became ready.
        /// </summary>
        public const long RetentionMilliseconds = 120000;
        readonly object gate = new object();
        readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        /// <summary>
        /// highWater is the largest sequence ever accepted in the current window; buffered is the
        /// total size of completed entries.
        /// </summary>
        readonly Func<long> now; int highWater, buffered; string account = "", window = "";
        /// <summary>
        /// Bytes stays null while an entry is pending; Fingerprint ties a sequence to one request
        /// body.
        /// </summary>
        sealed class Entry { internal byte[] Bytes; internal long ReadyAt; internal string Fingerprint = "", Hash = ""; }
        /// <summary>
        /// The default clock is milliseconds elapsed since the store was constructed.
        /// </summary>
        public NativeFontTransferStore(Func<long> clock = null) { var watch = Stopwatch.StartNew(); now = clock ?? (() => watch.ElapsedMilliseconds); }
        /// <summary>
        /// Open clears all entries and issues a fresh window id, so ids from earlier windows stop
        /// matching.
        /// </summary>
        public string Open(string owner) { if (string.IsNullOrWhiteSpace(owner)) throw new UnauthorizedAccessException("请先登录印广云。"); lock (gate) { Close(); account = owner; window = Guid.NewGuid().ToString("N"); return window; } }
        public void Close() { lock (gate) { entries.Clear(); buffered = 0; highWater = 0; account = window = ""; } }
        /// <summary>
        /// Monitor locks are reentrant, so this can be called from methods that already hold gate.
        /// </summary>
        public bool Matches(string owner, string id) { lock (gate) return account.Length != 0 && owner == account && id == window; }
        void RequireScope(string owner, string id) { if (!Matches(owner, id)) throw new UnauthorizedAccessException("字体窗口或账号已改变，请重新打开。"); }
        /// <summary>
        /// Only completed entries expire; keys are copied with ToArray before the dictionary is
        /// modified.
        /// </summary>
        void Expire() { long instant = now(); foreach (int key in entries.Where(pair => pair.Value.Bytes != null && instant - pair.Value.ReadyAt >= RetentionMilliseconds).Select(pair => pair.Key).ToArray()) Remove(key); }
        void Remove(int sequence) { Entry item; if (!entries.TryGetValue(sequence, out item)) return; buffered -= item.Bytes == null ? 0 : item.Bytes.Length; entries.Remove(sequence); }
        /// <summary>
        /// Returns "accepted" for a repeat of a known sequence, "expired" for an old one, "busy"
        /// when full, and "new" after registering a pending entry.
        /// </summary>
        public string Begin(string owner, string id, int sequence, string fingerprint)
        {
            lock (gate)
            {
                RequireScope(owner, id); Expire();
                // The fingerprint must be 64 lowercase hex characters.
                if (sequence < 1 || fingerprint.Length != 64 || fingerprint.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))) throw new InvalidDataException("字体请求编号无效。");
                Entry existing;
                // A retry with the same fingerprint is accepted idempotently; reusing the sequence
                // with a different fingerprint throws.
                if (entries.TryGetValue(sequence, out existing)) { if (existing.Fingerprint != fingerprint) throw new InvalidDataException("相同字体请求编号不能改变操作内容。"); return "accepted"; }
                // Sequences only move forward: once 5 has been accepted, Begin with 3, or with 5
                // after it was released, returns "expired".
                if (sequence <= highWater) return "expired";
                if (entries.Count >= MaximumEntries) return "busy";
                entries.Add(sequence, new Entry { Fingerprint = fingerprint }); highWater = sequence; return "new";
            }
        }
        public bool Complete(string owner, string id, int sequence, byte[] result)
        {
            lock (gate)
            {
                Entry entry;
                // Returns false instead of throwing when the scope changed, the entry is gone or
                // it is already complete, so a late completion is dropped.
                if (!Matches(owner, id) || !entries.TryGetValue(sequence, out entry) || entry.Bytes != null) return false;
                Expire();
                // An empty or oversized result, or one that would push the buffered total to
                // within 4096 bytes of the cap, is replaced by a small error reply.
                if (result == null || result.Length == 0 || result.Length > MaximumResultBytes || buffered + (long)result.Length > MaximumBufferedBytes - 4096)
                    result = Encoding.UTF8.GetBytes("{\"reply\":{\"ok\":false,\"error\":{\"code\":\"RESULT_TOO_LARGE\",\"message\":\"字体结果过大或待接收结果过多，请重试读取。\"}}}");
                // Stores a copy, computes the hash once, and starts the retention timer.
                entry.Bytes = (byte[])result.Clone(); entry.Hash = Hash(entry.Bytes); entry.ReadyAt = now(); buffered += entry.Bytes.Length; return true;
            }
        }
        public Dictionary<string, object> Read(string owner, string id, int sequence, int offset)
        {
            lock (gate)
            {
                RequireScope(owner, id); Expire();
                // Offsets must fall on chunk boundaries, multiples of 524288.
                if (sequence < 1 || offset < 0 || offset % ChunkBytes != 0) throw new InvalidDataException("字体分块位置无效。");
                var result = new Dictionary<string, object> { { "windowId", window }, { "sequence", sequence }, { "offset", offset } };
                Entry entry;
                if (!entries.TryGetValue(sequence, out entry)) { result["state"] = "expired"; return result; }
                if (entry.Bytes == null) { result["state"] = "pending"; return result; }
                if (offset >= entry.Bytes.Length) throw new InvalidDataException("字体分块位置越界。");
                // Example: with 1,200,000 bytes, offsets 0 and 524288 each return 524288 bytes,
                // and offset 1048576 returns 151424 bytes with complete true.
                int count = Math.Min(ChunkBytes, entry.Bytes.Length - offset); result["state"] = "ready"; result["totalBytes"] = entry.Bytes.Length; result["sha256"] = entry.Hash; result["base64"] = Convert.ToBase64String(entry.Bytes, offset, count); result["complete"] = offset + count == entry.Bytes.Length; return result;
            }
        }
        public void Release(string owner, string id, int sequence)
        {
            // Only completed entries are removed; a pending one stays so Complete can still fill
            // it.
            lock (gate) { RequireScope(owner, id); Entry entry; if (entries.TryGetValue(sequence, out entry) && entry.Bytes != null) Remove(sequence); }
        }
        /// <summary>
        /// Produces 64 lowercase hex characters with no separators, the same format Begin requires
        /// for fingerprints.
        /// </summary>
        public static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    }

}
