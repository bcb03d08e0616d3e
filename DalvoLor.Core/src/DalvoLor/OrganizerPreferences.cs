/*
 * Persists per-user state with Windows DPAPI in CurrentUser scope: organizer receive preferences,
 * an installer invite record and a pending upgrade record. OrganizerPreferencesStore keeps one
 * encrypted JSON file. When that file is absent, it migrates a legacy INI file once and writes the
 * result back. Settings dictionaries pass through ProjectSettings and a JSON round trip on every
 * load, save and expansion. LocalState and ActivationPayload expand stored preferences over
 * defaults into reply-shaped dictionaries. PackageInviteSource stores an installer argument once,
 * and PendingProductUpgrade stores a one-day record bound to a token hash, a channel and, in its
 * protected form, its own file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// Both paths are made absolute in the constructor, and every store read or write first rejects
    /// reparse points anywhere along the path.
    /// </summary>
    public sealed class OrganizerPreferencesStore
    {
        /// <summary>
        /// Mixed into Protect and Unprotect as extra entropy, so a blob protected with different
        /// entropy fails with CryptographicException, which Load turns into default preferences.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalvoLor.OrganizerPreferences.v1");
        private readonly string file;
        private readonly string legacy;
        /// <summary>
        /// The returned path string is allocated by the shell, so the caller must free it with
        /// FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr token, out IntPtr path);
        /// <summary>
        /// GetPrivateProfileString copies the fallback into the buffer when the key is absent,
        /// which ReadLegacy uses to tell a missing key from an empty one.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string fallback, StringBuilder output, int length, string path);
        /// <summary>
        /// GetPrivateProfileInt returns the fallback when the key is absent.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileInt(string section, string key, int fallback, string path);
        /// <summary>
        /// A fresh serializer per call, limited to 131072 characters of JSON, and larger input
        /// throws; the throw is caught where the serializer is used for reading.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 131072 }; }

        /// <summary>
        /// Null arguments select the default store under the platform root and the legacy INI
        /// located by PhysicalLegacySettingsPath.
        /// </summary>
        public OrganizerPreferencesStore(string path = null, string legacySettings = null)
        {
            file = Path.GetFullPath(path ?? Path.Combine(PlatformLocations.LocalPlatformRoot, "organizer-preferences.dpapi"));
            legacy = Path.GetFullPath(legacySettings ?? PhysicalLegacySettingsPath());
        }

        /// <summary>
        /// Exact, case-sensitive match against the four receive modes, so "QQ" or null is invalid.
        /// </summary>
        public static bool ValidSource(string mode) { return mode == "none" || mode == "all" || mode == "wechat" || mode == "qq"; }

        /// <summary>
        /// A missing store triggers legacy migration; an existing but unreadable, oversized,
        /// undecryptable or invalid store yields defaults and is left on disk for the next Save to
        /// overwrite.
        /// </summary>
        public OrganizerPreferences Load()
        {
            if (!File.Exists(file))
            {
                OrganizerPreferences legacyValue = ReadLegacy();
                if (legacyValue != null)
                {
                    // Writing the migrated value is best effort: on failure the value is still
                    // returned, and migration runs again on the next Load because the store is
                    // still missing.
                    try { Save(legacyValue); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (CryptographicException) { }
                    return legacyValue;
                }
                return new OrganizerPreferences();
            }
            byte[] plain = null;
            try
            {
                NoRedirect(file);
                // Caps the encrypted file at 262144 bytes before reading it into memory.
                if (new FileInfo(file).Length > 262144) throw new InvalidDataException();
                // The decrypted bytes are wiped in the finally block whether parsing succeeds or
                // throws.
                plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
                OrganizerPreferences value = Json().Deserialize<OrganizerPreferences>(Encoding.UTF8.GetString(plain));
                // Schema version 1 and a valid receive mode are required; anything else is treated
                // like a corrupt file.
                if (value == null || value.SchemaVersion != 1 || !ValidSource(value.ReceiveSource)) throw new InvalidDataException();
                // Reprojects on read too, so values written under other projection rules are
                // normalized before callers see them.
                value.Settings = ProjectSettings(value.Settings);
                return value;
            }
            catch (InvalidDataException) { return new OrganizerPreferences(); }
            catch (IOException) { return new OrganizerPreferences(); }
            catch (UnauthorizedAccessException) { return new OrganizerPreferences(); }
            catch (CryptographicException) { return new OrganizerPreferences(); }
            catch (ArgumentException) { return new OrganizerPreferences(); }
            catch (InvalidOperationException) { return new OrganizerPreferences(); }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// Validates, projects a copy, encrypts, then writes a uniquely named temp file and swaps
        /// it into place, so a crash leaves either the old file or the new one and never a partial
        /// write.
        /// </summary>
        public void Save(OrganizerPreferences value)
        {
            if (value.SchemaVersion != 1 || !ValidSource(value.ReceiveSource)) throw new InvalidDataException("整理偏好无效。");
            // Copying keeps the caller's object untouched; SchemaVersion is not assigned here and
            // keeps the type's default.
            var copy = new OrganizerPreferences { ReceiveSource = value.ReceiveSource, Autostart = value.Autostart, QqSettingsAvailable = value.QqSettingsAvailable, Settings = ProjectSettings(value.Settings) };
            byte[] plain = Encoding.UTF8.GetBytes(Json().Serialize(copy));
            byte[] encoded;
            // The plaintext buffer is cleared even when Protect throws.
            try { encoded = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Checked before the temp file is created beside the target and again just before the
            // swap, narrowing the window in which a directory could be replaced by a link.
            NoRedirect(file);
            // A random suffix plus FileMode.CreateNew makes concurrent saves use distinct temp
            // files rather than sharing one.
            string pending = file + ".pending-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(encoded, 0, encoded.Length);
                    // Flush(true) pushes the bytes to disk before the rename makes them visible.
                    stream.Flush(true);
                }
                NoRedirect(file);
                // File.Replace needs an existing destination and File.Move needs an absent one,
                // hence the branch.
                if (File.Exists(file)) File.Replace(pending, file, null);
                else File.Move(pending, file);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }

        /// <summary>
        /// Settings are taken only when the reply's "settings" entry is a dictionary; any other
        /// shape or a missing key gives an empty dictionary.
        /// </summary>
        public static OrganizerPreferences FromReply(Dictionary<string, object> reply, string mode, bool autostart, bool qqSettingsAvailable = true)
        {
            if (!ValidSource(mode)) throw new InvalidDataException("整理接收来源无效。");
            return new OrganizerPreferences { ReceiveSource = mode, Autostart = autostart, QqSettingsAvailable = qqSettingsAvailable, Settings = reply.ContainsKey("settings") && reply["settings"] is Dictionary<string, object> item ? ProjectSettings(item) : new Dictionary<string, object>() };
        }

        /// <summary>
        /// Builds a schema 2 patch for enabling receive; "none" is rejected because it enables
        /// nothing.
        /// </summary>
        public static Dictionary<string, object> ActivationPayload(OrganizerPreferences value, string mode)
        {
            if (!ValidSource(mode) || mode == "none") throw new InvalidDataException("整理启用来源无效。");
            // LocalState builds fresh dictionaries, so removing "qq" below never touches the
            // stored preferences.
            var local = LocalState(value);
            // The casts require "settings" and its "sources" to be dictionaries, as Defaults
            // supplies unless projected settings override them.
            var settings = (Dictionary<string, object>)local["settings"];
            var sources = (Dictionary<string, object>)settings["sources"];
            // When the QQ settings blob could not be recovered, the patch omits that source
            // instead of sending defaults.
            if (!value.QqSettingsAvailable) sources.Remove("qq");
            return new Dictionary<string, object> {
                {"schemaVersion",2}, {"sourceScope","all"},
                {"patch", new Dictionary<string, object> {
                    {"receiveSource",mode}, {"output",settings["output"]}, {"autostart",value.Autostart},
                    {"cleanup",settings["cleanup"]}, {"retentionDays",settings["retentionDays"]},
                    {"acceptTerms",settings.ContainsKey("accepted") && Equals(settings["accepted"],true)}, {"sources",sources}}}};
        }

        /// <summary>
        /// Projected keys replace default keys whole rather than merging, so a projected "sources"
        /// replaces both default source maps; the object's own ReceiveSource and Autostart then
        /// override whatever the settings held.
        /// </summary>
        public static Dictionary<string, object> LocalState(OrganizerPreferences value)
        {
            var settings = Defaults();
            foreach (var pair in ProjectSettings(value.Settings)) settings[pair.Key] = pair.Value;
            settings["receiveSource"] = value.ReceiveSource;
            settings["autostart"] = value.Autostart;
            // The QQ enabled flag is derived from the mode: true for "all" or "qq", false for
            // "wechat" or "none".
            if (settings.ContainsKey("sources") && settings["sources"] is Dictionary<string, object> source && source.ContainsKey("qq") && source["qq"] is Dictionary<string, object> qq)
                qq["enabled"] = value.ReceiveSource == "all" || value.ReceiveSource == "qq";
            // A local factory so each source gets its own dictionary; sharing one instance would
            // let a change to one source appear in the other.
            Dictionary<string, object> Runtime() { return new Dictionary<string,object>{{"online",false},{"monitoring",false},{"retryable",false},{"recovering",false},{"pending",0},{"pendingSummary",""},{"status","整理接收已关闭"},{"message","整理接收已关闭"}}; }
            var runtime = Runtime();
            runtime["sources"] = new Dictionary<string,object>{{"wechat",Runtime()},{"qq",Runtime()}};
            Dictionary<string, object> Capability() { return new Dictionary<string,object>{{"supported",true},{"settings",true},{"receive",false},{"start",false},{"stop",false},{"retry",false},{"recover",false},{"cancel",false},{"reason","整理接收已关闭"}}; }
            // Always reports receive closed and every runtime action unavailable, because this
            // state comes from local preferences alone.
            return new Dictionary<string, object>{{"ok",true},{"localPreferences",true},{"sourceContractVersion",2},{"settings",settings},{"runtime",runtime},{"sourceCapabilities",new Dictionary<string,object>{{"wechat",Capability()},{"qq",Capability()}}}};
        }

        /// <summary>
        /// Builds a new tree on each call so callers may mutate it freely.
        /// </summary>
        private static Dictionary<string, object> Defaults()
        {
            // Image, video and file receipt default on; groups and whitelist default off.
            Dictionary<string, object> Options() { return new Dictionary<string,object>{{"images",true},{"videos",true},{"files",true},{"groups",false},{"whitelist",false}}; }
            var wechat = Options(); wechat["filter"] = "";
            // The QQ map ends with eight keys, and ReadLegacy requires a saved QQ blob to match
            // exactly this key set.
            var qq = Options(); qq["enabled"] = false; qq["friendFilter"] = ""; qq["groupFilter"] = "";
            var result = Options();
            // Defaults to a folder under the user's Documents directory.
            result["output"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "整理");
            result["cleanup"] = true; result["retentionDays"] = 7; result["filter"] = ""; result["accepted"] = false; result["autostart"] = true; result["receiveSource"] = "none";
            result["sources"] = new Dictionary<string,object>{{"wechat",wechat},{"qq",qq}};
            return result;
        }

        /// <summary>
        /// Null becomes an empty dictionary; the projection result's "settings" is serialized and
        /// parsed again, giving a deep copy made only of JSON-compatible dictionaries, lists and
        /// scalars.
        /// </summary>
        private static Dictionary<string, object> ProjectSettings(Dictionary<string, object> settings)
        {
            var projected = NativeOrganizerContract.Project(new Dictionary<string,object>{{"settings",settings ?? new Dictionary<string,object>()}},null);
            return Json().Deserialize<Dictionary<string,object>>(Json().Serialize(projected["settings"]));
        }

        /// <summary>
        /// Returns null when there is no legacy file, it is too large, it holds none of the
        /// relevant keys, or reading fails; otherwise it rebuilds preferences from the INI over
        /// Defaults.
        /// </summary>
        private OrganizerPreferences ReadLegacy()
        {
            if (!File.Exists(legacy)) return null;
            try
            {
                NoRedirect(legacy);
                if (new FileInfo(legacy).Length > 262144) return null;
                // A sentinel fallback distinguishes an absent key from one present with an empty
                // value.
                string oldSource = ReadLegacyString("receive", "sourceSelection", "\u0001missing"), oldEnabled = ReadLegacyString("receive", "enabled", "\u0001missing"), oldOutput = ReadLegacyString("receive", "output", "\u0001missing"), qqCiphertext = ReadLegacyString("source-state", "qq", "");
                // True when any receive or terms key other than the mode keys exists, which later
                // marks an older file as having receive configured.
                bool otherInked = new[] { "output", "contacts", "images", "videos", "files", "groups", "whitelist", "autostart" }.Any(name => ReadLegacyString("receive", name, "\u0001missing") != "\u0001missing") || ReadLegacyString("terms", "accepted", "\u0001missing") != "\u0001missing";
                if (oldSource == "\u0001missing" && oldEnabled == "\u0001missing" && !otherInked && qqCiphertext.Length == 0) return null;
                var settings = Defaults();
                var sources = (Dictionary<string,object>)settings["sources"];
                var wechat = (Dictionary<string,object>)sources["wechat"];
                var qq = (Dictionary<string,object>)sources["qq"];
                foreach (string key in new[] { "images", "videos", "files", "groups", "whitelist" })
                {
                    // Absent flags default to 1 for images, videos and files and to 0 for groups
                    // and whitelist; any nonzero integer means true, written to both the top level
                    // and the "wechat" map.
                    bool value = GetPrivateProfileInt("receive", key, key == "groups" || key == "whitelist" ? 0 : 1, legacy) != 0;
                    settings[key] = value; wechat[key] = value;
                }
                string previousFilter = ReadLegacyString("receive", "contacts", "");
                // Splits on semicolons, ASCII or full-width commas, CR and LF, trims, drops blanks
                // and joins with newlines: "a; b,,c" becomes "a\nb\nc".
                string filter = string.Join("\n", previousFilter.Split(new[] { ';', '\r', '\n', ',', '，' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length != 0));
                settings["filter"] = filter; wechat["filter"] = filter;
                // Only a present key overrides the default, so a present but empty value yields an
                // empty output path.
                if (oldOutput != "\u0001missing") settings["output"] = oldOutput;
                settings["cleanup"] = GetPrivateProfileInt("receive", "cleanup", 1, legacy) != 0;
                // Clamped to 1..3650: 0 becomes 1 and 5000 becomes 3650.
                settings["retentionDays"] = Math.Max(1, Math.Min(3650, GetPrivateProfileInt("receive", "retentionDays", 7, legacy)));
                // Acceptance survives migration only for one exact stored marker string.
                settings["accepted"] = ReadLegacyString("terms", "accepted", "") == "personal-research-v1";
                bool autostart = GetPrivateProfileInt("receive", "autostart", 1, legacy) != 0;
                settings["autostart"] = autostart;
                // With no blob the QQ settings count as current defaults; with a blob they count
                // only once it decodes and validates.
                bool qqEnabled = false, qqCurrent = qqCiphertext.Length == 0;
                if (qqCiphertext.Length != 0)
                {
                    byte[] plainBytes = null;
                    try
                    {
                        // The blob is hex text: an odd length or more than 65534 characters (32767
                        // bytes) is rejected.
                        if (qqCiphertext.Length > 65534 || qqCiphertext.Length % 2 != 0) throw new InvalidDataException();
                        var raw = new byte[qqCiphertext.Length / 2];
                        // A non-hex pair throws FormatException, which is caught below and
                        // discards the blob.
                        for (int index = 0; index < raw.Length; index += 1) raw[index] = Convert.ToByte(qqCiphertext.Substring(index * 2, 2), 16);
                        // Unlike the store file, this blob is unprotected without extra entropy.
                        plainBytes = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                        if (plainBytes.Length > 16000) throw new InvalidDataException();
                        var parsed = Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(plainBytes));
                        // Requires schemaVersion boxed as integer 1 and a dictionary under
                        // "settings".
                        if (parsed == null || !parsed.ContainsKey("schemaVersion") || !Equals(parsed["schemaVersion"],1) || !parsed.ContainsKey("settings") || !(parsed["settings"] is Dictionary<string,object> savedQq)) throw new InvalidDataException();
                        // Requires exactly two top-level keys and the same eight keys as the
                        // default QQ map, with string filters and boolean flags.
                        if (parsed.Count != 2 || savedQq.Count != qq.Count || qq.Keys.Any(name => !savedQq.ContainsKey(name) || (name == "friendFilter" || name == "groupFilter" ? !(savedQq[name] is string) : !(savedQq[name] is bool))))
                            throw new InvalidDataException();
                        foreach (string filterKey in new[] { "friendFilter", "groupFilter" })
                        {
                            string value = (string)savedQq[filterKey];
                            // Each filter is at most 16000 UTF-8 bytes, and each non-blank line
                            // must be only decimal digits forming a nonzero ulong: "123\n\n456"
                            // passes, while "0", "+5" or "12a" rejects the whole blob.
                            if (Encoding.UTF8.GetByteCount(value) > 16000 || value.Split('\n').Any(line => line.Trim().Length != 0 && (!ulong.TryParse(line.Trim(), out ulong parsedTarget) || parsedTarget == 0 || line.Trim().Any(character => character < '0' || character > '9'))))
                                throw new InvalidDataException();
                        }
                        // Copies only known keys; ToArray avoids changing the dictionary while
                        // enumerating it.
                        foreach (string key in qq.Keys.ToArray()) qq[key] = savedQq[key];
                        qqCurrent = true;
                        qqEnabled = qq.ContainsKey("enabled") && Equals(qq["enabled"], true);
                    }
                    catch (InvalidDataException) { }
                    catch (CryptographicException) { }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    catch (IOException) { }
                    catch (FormatException) { }
                    catch (OverflowException) { }
                    finally { if (plainBytes != null) Array.Clear(plainBytes, 0, plainBytes.Length); }
                }
                // An explicit enabled key decides; otherwise the old source counts as enabled only
                // when no mode was stored but other receive keys were.
                bool wechatEnabled = oldEnabled != "\u0001missing"
                    ? GetPrivateProfileInt("receive", "enabled", 0, legacy) != 0
                    : oldSource == "\u0001missing" && otherInked;
                // A valid stored mode wins; otherwise flags combine: with no selection, enabled=1
                // and a QQ blob saying enabled, the mode is "all".
                string mode = ValidSource(oldSource) ? oldSource
                    : wechatEnabled ? (qqEnabled ? "all" : "wechat")
                    : (qqEnabled ? "qq" : "none");
                settings["receiveSource"] = mode;
                // Settings are returned unprojected; Load's Save call projects them before
                // storing.
                return new OrganizerPreferences { ReceiveSource = mode, Autostart = autostart, QqSettingsAvailable = qqCurrent, Settings = settings };
            }
            catch (InvalidDataException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Walks from the file up through each ancestor to the root and throws IOException at the
        /// first existing reparse point; entries that do not exist yet are skipped.
        /// </summary>
        private static void NoRedirect(string path)
        {
            FileSystemInfo item = new FileInfo(path);
            while (item != null)
            {
                if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("整理偏好路径不可重定向。");
                var file = item as FileInfo;
                // The first step uses FileInfo.Directory and later steps use Parent, whose value
                // at the root is null and ends the loop.
                item = file != null ? (FileSystemInfo)file.Directory : ((DirectoryInfo)item).Parent;
            }
        }

        /// <summary>
        /// The buffer holds 65536 characters; the API truncates longer values.
        /// </summary>
        private string ReadLegacyString(string section, string key, string fallback = "")
        {
            var value = new StringBuilder(65536);
            GetPrivateProfileString(section, key, fallback, value, value.Capacity, legacy);
            return value.ToString();
        }

        /// <summary>
        /// Resolves the known folder, stripping a package-virtualized
        /// "...\Packages\X\LocalCache\Local" suffix back to the part before "\Packages\", then
        /// appends OrganizerStandalone\settings.ini.
        /// </summary>
        private static string PhysicalLegacySettingsPath()
        {
            var localApplicationData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
            int result = SHGetKnownFolderPath(ref localApplicationData, 0x00010000, IntPtr.Zero, out IntPtr value);
            // On that specific failure code, the first result is freed and the lookup is retried
            // with no flags.
            if (result == unchecked((int)0x80070057))
            {
                if (value != IntPtr.Zero) Marshal.FreeCoTaskMem(value);
                result = SHGetKnownFolderPath(ref localApplicationData, 0, IntPtr.Zero, out value);
            }
            try
            {
                // Any remaining failure code is thrown as an exception; the finally block still
                // frees the returned pointer.
                Marshal.ThrowExceptionForHR(result);
                string root = Marshal.PtrToStringUni(value) ?? throw new IOException("整理原设置位置不可用。");
                int packageStart = root.IndexOf("\\Packages\\", StringComparison.OrdinalIgnoreCase);
                if (packageStart >= 0 && root.IndexOf("\\LocalCache\\Local", packageStart, StringComparison.OrdinalIgnoreCase) >= 0)
                    root = root.Substring(0, packageStart);
                return Path.Combine(root, "OrganizerStandalone", "settings.ini");
            }
            finally { if (value != IntPtr.Zero) Marshal.FreeCoTaskMem(value); }
        }
    }

    /// <summary>
    /// A write-once, DPAPI-protected invite record: the first valid value stored is kept and later
    /// values are ignored.
    /// </summary>
    public static class PackageInviteSource
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OBLETIX.PackageInvite.v1");
        /// <summary>
        /// Recomputed on each access from the platform root.
        /// </summary>
        private static string PathName { get { return Path.Combine(PlatformLocations.LocalPlatformRoot, "package-invite.bin"); } }

        /// <summary>
        /// Requires v1, one of three kinds, a 3 to 64 character identifier and a 43 character
        /// URL-safe segment; \A and \z anchor the whole string, so a trailing newline fails.
        /// </summary>
        public static bool ValidShape(string value)
        {
            return value.Length <= 180 && Regex.IsMatch(value, @"\Av1\.(account|partner|banner)\.[A-Za-z0-9_-]{3,64}\.[A-Za-z0-9_-]{43}\z");
        }

        /// <summary>
        /// Returns "" when there is no record; a reparse point, a file over 4096 bytes, a failed
        /// decrypt or a bad shape all throw instead.
        /// </summary>
        public static string Read()
        {
            ManagedProductDataPaths.RequireNoReparse(PathName);
            if (!File.Exists(PathName)) return "";
            if (new FileInfo(PathName).Length > 4096) throw new InvalidDataException("安装包邀请记录无效。");
            var protectedBytes = File.ReadAllBytes(PathName);
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            string value = Encoding.UTF8.GetString(bytes);
            if (!ValidShape(value)) throw new InvalidDataException("安装包邀请记录无效。");
            return value;
        }

        /// <summary>
        /// Scans installer arguments for the invite prefix, keeping the last match; the 11
        /// characters of the prefix are cut off.
        /// </summary>
        public static void SaveAfterInstall(string[] args)
        {
            string value = "";
            foreach (var arg in args) if (arg.StartsWith("/YGYINVITE=", StringComparison.OrdinalIgnoreCase)) value = arg.Substring(11);
            if (value.Length == 0) return;
            if (!ValidShape(value)) throw new InvalidDataException("安装包邀请凭证格式无效。");
            ManagedProductDataPaths.RequireNoReparse(PathName);
            Directory.CreateDirectory(PlatformLocations.LocalPlatformRoot);
            // An existing record wins; Read validates it and throws if it is corrupt.
            if (File.Exists(PathName))
            {
                Read();
                return;
            }
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                // CreateNew fails if another process created the file after the existence check.
                using (var output = new FileStream(PathName, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    output.Write(protectedBytes, 0, protectedBytes.Length);
            }
            catch (IOException)
            {
                // A concurrent setup wrote the record first; keep and validate its value.
                if (!File.Exists(PathName)) throw;
                // The record written by the other writer must still be valid, or Read throws.
                Read();
            }
        }
    }

    /// <summary>Stores a bounded-lifetime, user-scoped pending installation record.
    /// The owner hash ties the record to the token that created it.</summary>
    public sealed class PendingProductUpgrade
    {
        /// <summary>
        /// Marks the protected form; Save writes plain JSON without it, and Read accepts both
        /// forms.
        /// </summary>
        private const string ProtectedPrefix = "OBLETIX.PendingProductUpgrade.DPAPI.v1\n";
        public string ProductKey { get; set; } = "";
        public string MinimumPlatformVersion { get; set; } = "";
        public string OwnerHash { get; set; } = "";
        public string Channel { get; set; } = "";
        public string ExpiresUtc { get; set; } = "";
        public bool Repair { get; set; }
        public bool IsPrerequisiteRestart { get; set; }
        public string PrerequisiteRestartBootId { get; set; } = "";
        public string TargetReleaseId { get; set; } = "";
        public string TargetRouteHash { get; set; } = "";
        public string CorelDrawTargetId { get; set; } = "";
        public bool SystemRestartContinuationUsed { get; set; }
        /// <summary>
        /// The entropy includes the uppercased full path, so a protected record copied or moved to
        /// another path no longer decrypts.
        /// </summary>
        static byte[] Entropy(string path) { return Encoding.UTF8.GetBytes("OBLETIX.PendingProductUpgrade.v1|" + Path.GetFullPath(path).ToUpperInvariant()); }
        /// <summary>
        /// Base64 of the SHA-256 of the UTF-8 token, 44 characters, so the token itself is never
        /// stored.
        /// </summary>
        public static string Owner(string token) { using (var sha = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token))); }
        /// <summary>
        /// Writes unprotected JSON directly over the path and expires it one day after the save.
        /// </summary>
        public static void Save(string path, string key, string minimum, string token, string channel, bool repair)
        {
            channel = CatalogChannels.Require(channel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new PendingProductUpgrade { ProductKey = PlatformStateStore.SafeProductKey(key), MinimumPlatformVersion = minimum, OwnerHash = Owner(token), Channel = channel, Repair = repair, ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1).ToString("O") }));
        }
        /// <summary>
        /// Returns null when no file exists; an unsupported or mismatched channel, a different
        /// token or an expired or unparsable time deletes the record before returning null.
        /// </summary>
        public static PendingProductUpgrade Read(string path, string token, string channel)
        {
            channel = CatalogChannels.Require(channel);
            if (!File.Exists(path)) return null;
            // Rejects files over 262144 bytes before reading them.
            if (new FileInfo(path).Length > 262144) throw new InvalidDataException("安装续办记录过大。");
            string text = File.ReadAllText(path);
            bool protectedRecord = text.StartsWith(ProtectedPrefix, StringComparison.Ordinal);
            if (protectedRecord)
            {
                text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text.Substring(ProtectedPrefix.Length)), Entropy(path), DataProtectionScope.CurrentUser));
            }
            var item = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<PendingProductUpgrade>(text);
            DateTimeOffset expires;
            if (item == null || !CatalogChannels.IsSupported(item.Channel) || item.OwnerHash != Owner(token) || item.Channel != channel || !DateTimeOffset.TryParse(item.ExpiresUtc, out expires) || expires <= DateTimeOffset.UtcNow)
            {
                File.Delete(path);
                return null;
            }
            // Validates the stored key for its checks only and ignores the returned value; a
            // failure throws without deleting the file.
            PlatformStateStore.SafeProductKey(item.ProductKey);
            // A restart record must be protected, with 64-hex-digit release and route hashes and
            // bounded boot and target ids; otherwise it throws and the file is kept.
            if (item.IsPrerequisiteRestart && (!protectedRecord || item.TargetReleaseId.Length != 64
                || item.TargetReleaseId.Any(c => !Uri.IsHexDigit(c)) || item.TargetRouteHash.Length != 64
                || item.TargetRouteHash.Any(c => !Uri.IsHexDigit(c))
                || item.PrerequisiteRestartBootId == null || item.PrerequisiteRestartBootId.Length > 64
                || item.CorelDrawTargetId.Length > 100))
                throw new InvalidDataException("安装重启续办记录无效，请重新确认本次安装。");
            return item;
        }
        /// <summary>
        /// Writes the protected form, storing a null boot identity as "", with the same one-day
        /// expiry.
        /// </summary>
        public static PendingProductUpgrade SavePrerequisiteRestart(string path, string key, string releaseId, string routeHash, string token, string channel, bool repair, string corelDrawTargetId, string bootIdentity, bool continuationUsed)
        {
            var item = new PendingProductUpgrade
            {
                ProductKey = PlatformStateStore.SafeProductKey(key), TargetReleaseId = releaseId,
                TargetRouteHash = routeHash, OwnerHash = Owner(token),
                Channel = CatalogChannels.Require(channel), Repair = repair,
                CorelDrawTargetId = corelDrawTargetId, IsPrerequisiteRestart = true,
                PrerequisiteRestartBootId = bootIdentity ?? "",
                SystemRestartContinuationUsed = continuationUsed,
                ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1).ToString("O")
            };
            item.SaveProtected(path); return item;
        }
        /// <summary>
        /// Returns true at most once per record and only after the helper reports a restart since
        /// the saved boot id; the flag changes only in memory until SaveProtected is called.
        /// </summary>
        public bool ConsumeSystemRestartContinuation(string bootIdentity)
        {
            if (!IsPrerequisiteRestart || SystemRestartContinuationUsed || !PrerequisiteRestartState.HasRestarted(PrerequisiteRestartBootId, bootIdentity)) return false;
            SystemRestartContinuationUsed = true; return true;
        }
        /// <summary>
        /// Uses exact ordinal equality on all three values and is false for records that are not
        /// restart records.
        /// </summary>
        public bool MatchesPrerequisiteTarget(string productKey, string releaseId, string routeHash)
        {
            return IsPrerequisiteRestart && ProductKey == productKey && TargetReleaseId == releaseId && TargetRouteHash == routeHash;
        }
        /// <summary>
        /// Entropy comes from the final path, not the temp name, so Read on that path can decrypt;
        /// the temp file is then swapped in the same way Save in the store class does it.
        /// </summary>
        public void SaveProtected(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string pending = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var plain = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(this));
                var protectedBytes = ProtectedData.Protect(plain, Entropy(path), DataProtectionScope.CurrentUser);
                File.WriteAllText(pending, ProtectedPrefix + Convert.ToBase64String(protectedBytes));
                if (File.Exists(path)) File.Replace(pending, path, null); else File.Move(pending, path);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }
    }
}
