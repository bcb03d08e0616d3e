/*
 * Builds a diagnostic record for a launch refused with one of two policy error codes, collecting
 * the evidence under one shared 1500 ms budget and letting only one capture run at a time. Capture
 * starts the stopwatch and CaptureCore checks the path, then CollectFile records size, version,
 * SHA-256 and embedded-certificate details. CaptureCore then queries the CodeIntegrity and
 * AppLocker logs for the last two minutes, and SelectEvents keeps the events that name this file,
 * or share an activity with one that does. Every step calls CheckBudget, whose TimeoutException
 * ends the whole capture. Free text passes through Safe before it is stored.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace DalvoLor
{
    internal static class ApplicationControlDiagnostic
    {
        internal const string DataKey = "applicationControl";
        internal const int MaximumWaitMilliseconds = 1500;
        /// <summary>
        /// 32 MiB; a larger file gets hashStatus "size-limit" instead of a hash.
        /// </summary>
        private const long MaximumHashBytes = 32L * 1024 * 1024;
        private const int MaximumEvents = 6;
        /// <summary>
        /// Case-insensitive allowlist of event fields copied into a candidate's Fields; other names
        /// are dropped, except the file-path fields, which ParseEvent handles separately.
        /// </summary>
        private static readonly HashSet<string> AllowedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PolicyID", "PolicyGUID", "PolicyName", "RuleId", "RuleName",
            "RequestedSigningLevel", "ValidatedSigningLevel", "VerificationError",
            "SignatureType", "TotalSignatureCount", "Signature", "PublisherName", "IssuerName"
        };
        /// <summary>
        /// 0 when idle and 1 while a capture runs; it is changed only through Interlocked, so
        /// concurrent callers see a consistent flag.
        /// </summary>
        private static int capturing;

        internal static bool IsPolicyBlock(int code)
        {
            return code == 4551 || code == 1260;
        }

        /// <summary>
        /// Always returns the base record; only the two policy-block codes go on to collect
        /// evidence. captureStatus is set to "collected" before CaptureCore runs, so any status
        /// CaptureCore writes replaces it, and entries added before a timeout or failure stay in
        /// the result.
        /// </summary>
        internal static Dictionary<string, object> Capture(string entry, int nativeCode)
        {
            var result = new Dictionary<string, object>
            {
                { "schemaVersion", 1 },
                { "nativeErrorCode", nativeCode },
                { "fileName", Safe(Path.GetFileName(entry), 120) },
                { "captureStatus", "unavailable" }
            };
            if (!IsPolicyBlock(nativeCode)) return result;
            // Claims the flag atomically; a second caller arriving during a capture returns at
            // once with "already-collecting" instead of waiting.
            if (Interlocked.CompareExchange(ref capturing, 1, 0) != 0)
            {
                result["captureStatus"] = "already-collecting";
                return result;
            }
            try
            {
                result["captureStatus"] = "collected";
                CaptureCore(entry, result, Stopwatch.StartNew());
            }
            catch (TimeoutException)
            {
                result["captureStatus"] = "time-budget-exceeded";
            }
            catch
            {
                result["captureStatus"] = "capture-failed";
            }
            finally
            {
                // Releases the flag in finally, so a failed or timed-out capture does not block
                // later ones.
                Interlocked.Exchange(ref capturing, 0);
            }
            return result;
        }

        private static void CaptureCore(string entry, Dictionary<string, object> result, Stopwatch budget)
        {
            string path = Path.GetFullPath(entry);
            // Only drive-letter paths such as "C:\app\x.exe" go on; UNC paths are turned away
            // here.
            if (path.Length < 3 || path[1] != ':' || path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                result["captureStatus"] = "unsupported-path";
                return;
            }
            // Drive type 4 is a remote drive in the Win32 API, so mapped network drives are
            // reported but their files are not opened.
            if (GetDriveType(Path.GetPathRoot(path)) == 4)
            {
                result["captureStatus"] = "network-path-not-read";
                return;
            }
            result["filePath"] = ErrorDiagnostic.Clean(path, 400);
            // File errors are stored as the exception's type name so event collection can still
            // run; only a budget timeout is rethrown, so Capture can report it.
            try { CollectFile(path, result, budget); }
            catch (TimeoutException) { throw; }
            catch (Exception e) { result["fileStatus"] = e.GetType().Name; }
            CheckBudget(budget);
            var candidates = new List<Candidate>();
            var status = new List<string>();
            // Only events from the last two minutes are queried, to catch the block that just
            // happened.
            var cutoff = DateTime.UtcNow.AddMinutes(-2);
            try
            {
                ReadEvents("Microsoft-Windows-CodeIntegrity/Operational", "(EventID=3077 or EventID=3076 or EventID=3089 or EventID=3033)", cutoff, candidates, status, budget);
                ReadEvents("Microsoft-Windows-AppLocker/EXE and DLL", "(EventID=8004 or EventID=8003)", cutoff, candidates, status, budget);
            }
            finally
            {
                // In finally, so events gathered before a timeout in the second channel are still
                // filtered and stored before the exception reaches Capture.
                result["events"] = SelectEvents(path, candidates);
                result["eventReadStatus"] = string.Join(";", status);
            }
        }

        private static void CollectFile(string path, Dictionary<string, object> result, Stopwatch budget)
        {
            CheckBudget(budget);
            var info = new FileInfo(path);
            result["exists"] = info.Exists;
            // A missing file records only exists=false.
            if (!info.Exists) return;
            // Reparse points such as symlinks are not followed; only the status is recorded.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                result["fileStatus"] = "reparse-point-not-read";
                return;
            }
            // Length and write time are kept so the file can be checked again at the end for
            // changes made during the capture.
            long length = info.Length;
            DateTime lastWriteUtc = info.LastWriteTimeUtc;
            result["sizeBytes"] = length;
            try { result["fileVersion"] = Safe(FileVersionInfo.GetVersionInfo(path).FileVersion ?? "", 64); }
            catch { result["fileVersionStatus"] = "unavailable"; }
            CheckBudget(budget);
            // The loop hashes 64 KiB blocks and stops once the byte count passes the cap. The hash
            // counts only if the bytes read equal the length seen at the start; if the file grew
            // or shrank in the meantime, no hash is stored.
            if (length <= MaximumHashBytes)
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
                using (var sha = SHA256.Create())
                {
                    byte[] buffer = new byte[64 * 1024];
                    long hashed = 0;
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        CheckBudget(budget);
                        hashed += read;
                        if (hashed > MaximumHashBytes) break;
                        sha.TransformBlock(buffer, 0, read, buffer, 0);
                    }
                    if (hashed == length)
                    {
                        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        result["sha256"] = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        result["hashStatus"] = "complete";
                    }
                    else result["hashStatus"] = "file-size-changed";
                }
            }
            else result["hashStatus"] = "size-limit";
            CheckBudget(budget);
            // A non-zero certificate table size means the PE image embeds a signature. Its signer
            // is read but not checked against any chain, as signatureTrust notes. Header parse
            // errors are not caught here; they end CollectFile, and CaptureCore records their type
            // name.
            uint certificateSize = CertificateTableSize(path);
            result["embeddedSignatureStatus"] = certificateSize == 0 ? "no-embedded-certificate" : "present-unverified";
            result["signatureTrust"] = "not-evaluated-no-network";
            if (certificateSize > 0)
            {
                CheckBudget(budget);
                try
                {
                    using (X509Certificate signer = X509Certificate.CreateFromSignedFile(path))
                    using (var certificate = new X509Certificate2(signer))
                    {
                        result["certificateSubject"] = Safe(certificate.Subject, 200);
                        result["certificateIssuer"] = Safe(certificate.Issuer, 200);
                        result["certificateThumbprint"] = Safe(certificate.Thumbprint, 64);
                    }
                }
                catch (CryptographicException) { result["embeddedSignatureStatus"] = "present-unreadable"; }
            }
            CheckBudget(budget);
            var after = new FileInfo(path);
            // If the file vanished or its length or write time changed, the hash may mix two
            // versions, so it is removed.
            if (!after.Exists || after.Length != length || after.LastWriteTimeUtc != lastWriteUtc)
            {
                result.Remove("sha256");
                result["hashStatus"] = "file-changed-during-capture";
                result["fileStatus"] = "changed";
                return;
            }
            result["fileStatus"] = "read";
        }

        /// <summary>
        /// Reads the Size field of the PE security data directory. The optional header starts 24
        /// bytes past the PE offset. The data directories begin 96 bytes into a PE32 header (magic
        /// 0x10b) or 112 into a PE32+ header (0x20b). The security entry is index 4 at 8 bytes
        /// each, so 32 more, plus 4 to skip its address.
        /// </summary>
        private static uint CertificateTableSize(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (var reader = new BinaryReader(stream))
            {
                if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("Invalid PE header.");
                stream.Position = 0x3c; int peOffset = reader.ReadInt32();
                // 24 + 152 covers the farthest read, for PE32+: 24 + 112 + 32 + 4 + 4 bytes for
                // the UInt32.
                if (peOffset < 64 || peOffset > 1048576 || peOffset + 24 + 152 > stream.Length) throw new InvalidDataException("Invalid PE offset.");
                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x00004550) throw new InvalidDataException("Invalid PE signature.");
                stream.Position = peOffset + 24; ushort magic = reader.ReadUInt16();
                if (magic == 0x10b) stream.Position = peOffset + 24 + 96 + 32 + 4;
                else if (magic == 0x20b) stream.Position = peOffset + 24 + 112 + 32 + 4;
                else throw new InvalidDataException("Unsupported PE image.");
                return reader.ReadUInt32();
            }
        }

        /// <summary>
        /// Reads newest events first, stopping at 32 records or 350 ms for this channel. Each
        /// channel appends "code-integrity:read" or "app-locker:&lt;exception type&gt;" to status,
        /// so one log failing does not stop the other.
        /// </summary>
        private static void ReadEvents(string channel, string ids, DateTime cutoff, List<Candidate> candidates, List<string> status, Stopwatch budget)
        {
            CheckBudget(budget);
            string source = channel.IndexOf("CodeIntegrity", StringComparison.Ordinal) >= 0 ? "code-integrity" : "app-locker";
            try
            {
                string timeText = cutoff.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                string query = "*[System[" + ids + " and TimeCreated[@SystemTime >= '" + timeText + "']]]";
                var eventQuery = new EventLogQuery(channel, PathType.LogName, query) { ReverseDirection = true };
                using (var reader = new EventLogReader(eventQuery))
                {
                    var channelTimer = Stopwatch.StartNew();
                    for (int i = 0; i < 32 && channelTimer.ElapsedMilliseconds < 350; i++)
                    {
                        CheckBudget(budget);
                        // The wait is the smaller of this channel's remaining time and the overall
                        // remaining budget, never below 1 ms; with 300 ms used on the channel and
                        // 1400 ms overall it is min(50, 100) = 50 ms.
                        using (EventRecord record = reader.ReadEvent(TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(350 - channelTimer.ElapsedMilliseconds, MaximumWaitMilliseconds - budget.ElapsedMilliseconds)))))
                        {
                            if (record == null) break;
                            CheckBudget(budget);
                            Candidate item = ParseEvent(channel, record.Id, record.TimeCreated?.ToUniversalTime(), record.ActivityId, record.ToXml());
                            if (item != null) candidates.Add(item);
                        }
                    }
                    status.Add(source + ":read");
                }
            }
            catch (TimeoutException) { throw; }
            catch (Exception e) { status.Add(source + ":" + e.GetType().Name); }
        }

        /// <summary>
        /// Checks the channel and event ID again, so a direct caller cannot add other events. A
        /// null result means the event does not apply or its XML is over 32768 characters.
        /// </summary>
        internal static Candidate ParseEvent(
            string channel,
            int id,
            DateTime? timestamp,
            Guid? activity,
            string xml)
        {
            bool applicable = channel == "Microsoft-Windows-CodeIntegrity/Operational"
                ? id == 3077 || id == 3076 || id == 3089 || id == 3033
                : channel == "Microsoft-Windows-AppLocker/EXE and DLL"
                    && (id == 8004 || id == 8003);
            if (!applicable || xml.Length > 32768) return null;
            var candidate = new Candidate
            {
                Channel = channel, Id = id,
                Activity = activity?.ToString("D") ?? "",
                Timestamp = timestamp?.ToString("O", CultureInfo.InvariantCulture) ?? "",
            };
            using (var reader = new StringReader(xml))
            using (var xmlReader = XmlReader.Create(reader,
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768 }))
            {
                var document = new XmlDocument { XmlResolver = null };
                document.Load(xmlReader);
                // Data elements are named by their Name attribute and RuleAndFileData children by
                // their element name; namespaces are ignored through local-name().
                var fields = document.SelectNodes("//*[local-name()='EventData']/*[local-name()='Data'] | //*[local-name()='RuleAndFileData']/*");
                if (fields == null) return candidate;
                foreach (XmlNode field in fields)
                {
                    string name = field.Attributes?["Name"]?.Value ?? field.LocalName;
                    string value = field.InnerText;
                    if (name.Equals("FileName", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("FilePath", StringComparison.OrdinalIgnoreCase))
                    {
                        // A later FileName or FilePath replaces an earlier one; values over 1024
                        // characters are ignored.
                        if (value.Length <= 1024) candidate.TargetPath = value;
                    }
                    else if (AllowedFields.Contains(name) && candidate.Fields.Count < 16)
                        candidate.Fields[name] = Safe(value, 160);
                }
            }
            return candidate;
        }

        /// <summary>
        /// One parsed event; Fields is passed into the output as the same dictionary.
        /// </summary>
        internal sealed class Candidate
        {
            internal int Id;
            internal string Channel = "", TargetPath = "", Activity = "", Timestamp = "";
            internal Dictionary<string, object> Fields = new Dictionary<string, object>();
        }

        /// <summary>
        /// Takes at most 64 candidates in the order read, CodeIntegrity first. Direct matches
        /// compare the target path with the file's drive and device forms. An event 3089 is also
        /// kept when its channel and activity ID match a direct match. The output keeps read order
        /// and stops at six events.
        /// </summary>
        internal static List<Dictionary<string, object>> SelectEvents(string fullPath, IEnumerable<Candidate> source)
        {
            HashSet<string> aliases = PathAliases(fullPath);
            List<Candidate> candidates = source.Take(64).ToList();
            var direct = candidates.Where(item => aliases.Contains(NormalizePath(item.TargetPath))).ToList();
            var activities = new HashSet<string>(
                direct.Where(item => item.Activity.Length != 0)
                    .Select(item => item.Channel + "|" + item.Activity),
                StringComparer.OrdinalIgnoreCase);
            return candidates
                .Where(item => direct.Contains(item) || (item.Id == 3089 && item.Activity.Length != 0 && activities.Contains(item.Channel + "|" + item.Activity)))
                .Take(MaximumEvents)
                .Select(item => new Dictionary<string, object>
                {
                    { "channel", item.Channel.IndexOf("CodeIntegrity", StringComparison.Ordinal) >= 0 ? "code-integrity" : "app-locker" },
                    { "eventId", item.Id }, { "timestampUtc", item.Timestamp },
                    { "activityId", item.Activity },
                    { "matchedBy", direct.Contains(item) ? "exact-file-path" : "related-activity" },
                    { "fields", item.Fields }
                }).ToList();
        }

        /// <summary>
        /// Adds the device form of the drive, so "C:\app\x.exe" also matches an event path built
        /// from the device path QueryDosDevice gives for "C:" followed by "\app\x.exe".
        /// </summary>
        private static HashSet<string> PathAliases(string path)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { NormalizePath(path) };
            if (path.Length > 2 && path[1] == ':')
            {
                var target = new StringBuilder(1024);
                if (QueryDosDevice(path.Substring(0, 2), target, target.Capacity) != 0)
                    result.Add(NormalizePath(target.ToString() + path.Substring(2)));
            }
            return result;
        }

        private static string NormalizePath(string path)
        {
            string value = path.Replace('/', '\\');
            // Strips the 4-character "\\?\" or "\??\" prefix so prefixed event paths compare equal
            // to plain ones.
            if (value.StartsWith(@"\\?\", StringComparison.Ordinal) || value.StartsWith(@"\??\", StringComparison.Ordinal)) value = value.Substring(4);
            if (value.StartsWith("%OSDRIVE%", StringComparison.OrdinalIgnoreCase))
                value = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\') + value.Substring(9);
            return value;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, int maximum);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetDriveType(string rootPath);

        /// <summary>
        /// Replaces control characters with spaces, drive-letter or UNC paths with "[path]" and
        /// http(s) URLs with "[url]", then passes the result to ErrorDiagnostic.Clean with the
        /// given maximum.
        /// </summary>
        private static string Safe(string value, int maximum)
        {
            string text = Regex.Replace(value ?? "", @"[\x00-\x1f\x7f]", " ");
            text = Regex.Replace(text, @"(?i)(?:[a-z]:\\|\\\\)[^\s""<>]+", "[path]");
            text = Regex.Replace(text, @"(?i)https?://[^\s""<>]+", "[url]");
            return ErrorDiagnostic.Clean(text, maximum);
        }

        /// <summary>
        /// The one timeout check for the capture; the exception it throws reaches Capture and
        /// becomes "time-budget-exceeded".
        /// </summary>
        private static void CheckBudget(Stopwatch budget)
        {
            if (budget.ElapsedMilliseconds >= MaximumWaitMilliseconds)
                throw new TimeoutException("Application-control evidence time budget exceeded.");
        }
    }
}
