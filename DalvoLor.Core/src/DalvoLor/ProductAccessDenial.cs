/*
 * Records and checks a per-account, per-product denial marker that can live in three places: a
 * generation file under the installation root, a per-user registry value, and a product revision
 * file written through LocalAccessRevision. Read merges the three into one state string. Mark
 * writes a fresh GUID generation into the first store that accepts it and reads it back.
 * ClearIfCurrent removes the marker only while the state still equals the string the caller saw.
 * BeginRequest binds a Request to the current state through a named event, which the next Mark
 * signals so callers can tell that their view is stale.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DalvoLor
{
    public static class ProductAccessDenial
    {
        const string RegistryRoot = @"Software\DalvoLor\ProductAccessDenials";
        const string GenerationFile = "generation.txt";
        /// <summary>
        /// Holds the state string seen when the request began. Invalidated becomes true once Mark
        /// sets the session-local event named for that state, and it stays true because the event
        /// is manual-reset. Dispose closes the handle, and once no handle remains the event no
        /// longer exists, so later Marks have nothing to signal.
        /// </summary>
        public sealed class Request : IDisposable
        {
            readonly System.Threading.EventWaitHandle invalidated;
            internal Request(string name, string version, string account)
            {
                this.Version = version;
                this.AccountId = account;
                this.invalidated = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, name);
            }
            public string Version { get; }
            public string AccountId { get; }
            /// <summary>
            /// WaitOne(0) only polls and never blocks.
            /// </summary>
            public bool Invalidated { get { return this.invalidated.WaitOne(0); } }
            public void Dispose() { this.invalidated.Dispose(); }
        }
        /// <summary>
        /// When a denial already exists, it is marked again with requireNewGeneration, so the
        /// request gets a fresh generation or Mark throws, and requests tied to the old state are
        /// signalled. With no denial the version is "" and the event is named for that empty state,
        /// so any later Mark, which first signals the state it reads, invalidates this request.
        /// </summary>
        public static Request BeginRequest(string root, string account, string product) { string version = Read(root, account, product); if (version.Length != 0) version = Mark(root, account, product, true); return new Request(FenceName(root, account, product, version), version, account); }
        /// <summary>
        /// The name hashes the registry path (root plus scope) together with the state, so requests
        /// for a different root, account, product or state never share an event.
        /// </summary>
        static string FenceName(string root, string account, string product, string version) { return @"Local\DalvoLor.ProductAccessRequest." + Hash(RegistryPath(root, account, product) + "\n" + version); }
        static void InvalidateRequests(string root, string account, string product, string version)
        {
            try
            {
                // OpenExisting throws when no open Request holds this name, and that case is
                // ignored because there is nobody to notify.
                using (var fence = System.Threading.EventWaitHandle.OpenExisting(FenceName(root, account, product, version))) fence.Set();
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
            }
        }
        public static string DirectoryPath(string root, string account, string product) { return Path.Combine(root, "product-access-denials", Scope(account, product)); }
        /// <summary>
        /// The root is made absolute, stripped of trailing separators and upper-cased before
        /// hashing, so "C:\App\" and "c:\app" share one registry key.
        /// </summary>
        public static string RegistryPath(string root, string account, string product) { return RegistryRoot + @"\" + Hash(Path.GetFullPath(root).TrimEnd('\\', '/').ToUpperInvariant()) + @"\" + Scope(account, product); }
        static string Scope(string account, string product)
        {
            // A blank account or product raises ArgumentException, which StorageError does not
            // catch, so it reaches every public caller.
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(product)) throw new ArgumentException("Missing denial scope.");
            return Hash(account + "\n" + product);
        }
        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text, always 64 characters.
        /// </summary>
        static string Hash(string value) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Each part is "" when absent, a 32-digit GUID when valid, or "blocked" when present but
        /// unreadable, malformed or redirected, so a store that cannot be read still counts as a
        /// denial. The result is "" only when all three parts are ""; a file generation alone gives
        /// "file=&lt;guid&gt;;registry=;revision=".
        /// </summary>
        public static string Read(string root, string account, string product) { string path = DirectoryPath(root, account, product), registry = RegistryPath(root, account, product); string fileGeneration = ReadDirectory(path), registryGeneration = ReadRegistry(registry), revision = ReadRevision(root, account, product); return fileGeneration.Length == 0 && registryGeneration.Length == 0 && revision.Length == 0 ? "" : "file=" + fileGeneration + ";registry=" + registryGeneration + ";revision=" + revision; }
        /// <summary>
        /// The first 32 hex digits of the hash parse as an "N" GUID, so the value has the shape of
        /// any other revision while staying fixed for this account and product.
        /// </summary>
        static string DeniedRevision(string account, string product) { return Hash("denied\n" + account + "\n" + product).Substring(0, 32); }
        /// <summary>
        /// A revision that is a GUID but not this denial value counts as absent, and text that is
        /// not a GUID counts as "blocked".
        /// </summary>
        static string ReadRevision(string root, string account, string product) { try { string value = ReadGeneration(InstallationIoPath.ForIo(LocalAccessRevision.ProductFilePath(root, product), false)); Guid parsed; return Guid.TryParseExact(value, "N", out parsed) ? (value == DeniedRevision(account, product) ? value : "") : "blocked"; } catch (FileNotFoundException) { return ""; } catch (DirectoryNotFoundException) { return ""; } catch (Exception error) when (StorageError(error)) { return "blocked"; } }
        static string ReadGeneration(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Files over 128 bytes are refused without reading; a 32-character GUID fits
                // easily.
                if (stream.Length > 128L) return "blocked";
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd().Trim();
            }
        }
        public static void InvalidateLegacyConsumers(string root, string account, string product)
        {
            // When the revision file carries a denial or is blocked, the whole root's revision is
            // changed instead of only this product's.
            if (ReadRevision(root, account, product).Length != 0) LocalAccessRevision.Change(root); else LocalAccessRevision.ChangeProduct(root, product);
        }
        static string ReadDirectory(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(InstallationIoPath.ForIo(path, false));
                // A plain file in place of the directory, or a reparse point, is reported as
                // blocked and not followed.
                if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0) return "blocked";
                // If the directory exists but generation.txt is missing, the FileNotFoundException
                // handler reports blocked; if the directory itself is missing, the result is
                // absent.
                var value = ReadGeneration(InstallationIoPath.ForIo(Path.Combine(path, GenerationFile), false));
                Guid parsed;
                return Guid.TryParseExact(value, "N", out parsed) ? value : "blocked";
            }
            catch (FileNotFoundException) { return Directory.Exists(InstallationIoPath.ForIo(path, false)) ? "blocked" : ""; }
            catch (DirectoryNotFoundException) { return ""; }
            catch (Exception error) when (StorageError(error)) { return "blocked"; }
        }
        static string ReadRegistry(string path)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                {
                    if (key == null) return "";
                    // A value of another type, or a string that is not a GUID, is blocked rather
                    // than absent.
                    var value = key.GetValue("generation") as string;
                    Guid parsed;
                    return value != null && Guid.TryParseExact(value, "N", out parsed) ? value : "blocked";
                }
            }
            catch (Exception error) when (StorageError(error)) { return "blocked"; }
        }
        public static string Mark(string root, string account, string product, bool requireNewGeneration = false)
        {
            // Signals requests bound to the state before this write, because the new generation
            // changes what Read returns.
            InvalidateRequests(root, account, product, Read(root, account, product));
            string generation = Guid.NewGuid().ToString("N");
            Exception firstError = null;
            try
            {
                string path = DirectoryPath(root, account, product);
                Directory.CreateDirectory(InstallationIoPath.ForIo(path, true));
                string target = InstallationIoPath.ForIo(Path.Combine(path, GenerationFile), false);
                // The temporary name carries the new GUID, which gives the exact
                // generation.txt.<32 digits>.tmp shape that ClearIfCurrent deletes.
                string temporary = target + "." + generation + ".tmp";
                try
                {
                    // Writing a side file and then replacing or moving it means generation.txt is
                    // never left half-written.
                    File.WriteAllText(temporary, generation, new UTF8Encoding(false));
                    if (File.Exists(target))
                    {
                        File.Replace(temporary, target, null);
                    }
                    else
                    {
                        File.Move(temporary, target);
                    }
                }
                finally
                {
                    try
                    {
                        // Runs whether or not the swap succeeded; cleanup failures are swallowed
                        // so they cannot hide the result of the write.
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                    catch (Exception cleanupError) when (StorageError(cleanupError))
                    {
                    }
                }
                string saved = Read(root, account, product);
                // The read-back must contain the new GUID; if it does not, the IOException sends
                // control to the registry path below.
                if (!saved.Contains(generation)) throw new IOException("Product denial generation could not be read back.");
                return saved;
            }
            catch (Exception error) when (StorageError(error))
            {
                // Kept so the final exception can report the file failure as its cause.
                firstError = error;
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath(root, account, product)))
                {
                    if (key == null) throw new IOException("Cannot record product denial.");
                    key.SetValue("generation", generation, RegistryValueKind.String);
                    key.Flush();
                    string saved = Read(root, account, product);
                    if (!saved.Contains(generation)) throw new IOException("Product denial fallback could not be read back.");
                    return saved;
                }
            }
            catch (Exception error) when (StorageError(error))
            {
                try
                {
                    // Last resort: the product's revision file receives the fixed denial value,
                    // which ReadRevision recognizes. A failure here is ignored, and the Read below
                    // decides the outcome.
                    LocalAccessRevision.ChangeProduct(root, product, DeniedRevision(account, product));
                }
                catch (Exception revisionError) when (StorageError(revisionError))
                {
                }
                string current = Read(root, account, product);
                // An older denial still in force is enough for a plain Mark, but BeginRequest asks
                // for a new generation and so gets the exception.
                if (current.Length != 0 && !requireNewGeneration) return current;
                throw new IOException("此软件的权限状态暂未保存，已停止使用并保留账号，请稍后重试。", firstError ?? error);
            }
        }
        public static bool ClearIfCurrent(string root, string account, string product, string expected)
        {
            // Compare-and-clear: if another Mark changed the state after the caller read it,
            // nothing is removed.
            if (Read(root, account, product) != expected) return false;
            if (expected.Length == 0) return true;
            try
            {
                string path = DirectoryPath(root, account, product);
                string ioPath = InstallationIoPath.ForIo(path, false);
                // Only generation.txt and temp files of exactly 51 characters (14 + dot + 32-digit
                // GUID + ".tmp") are deleted. The non-recursive Directory.Delete then fails on any
                // other content, and that storage error makes the method return false.
                if (Directory.Exists(ioPath)) { if ((File.GetAttributes(ioPath) & FileAttributes.ReparsePoint) != 0) return false; string file = InstallationIoPath.ForIo(Path.Combine(path, GenerationFile), false); if (File.Exists(file)) File.Delete(file); foreach (string temporary in Directory.EnumerateFiles(ioPath, GenerationFile + ".*.tmp")) { string name = Path.GetFileName(temporary); Guid parsed; if (name.Length == GenerationFile.Length + 1 + 32 + 4 && Guid.TryParseExact(name.Substring(GenerationFile.Length + 1, 32), "N", out parsed)) File.Delete(temporary); } Directory.Delete(ioPath, false); }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath(root, account, product)))
                {
                    // A key that has subkeys is left in place and the clear reports failure.
                    if (key != null && key.SubKeyCount != 0) return false;
                }
                Registry.CurrentUser.DeleteSubKey(RegistryPath(root, account, product), false);
                // A denial or blocked revision is reset by changing the product's revision.
                if (ReadRevision(root, account, product).Length != 0) LocalAccessRevision.ChangeProduct(root, product);
                // Success means all three stores now read as absent.
                return Read(root, account, product).Length == 0;
            }
            catch (Exception error) when (StorageError(error))
            {
                return false;
            }
        }
        /// <summary>
        /// Only these exception kinds count as storage failures; any other exception propagates.
        /// </summary>
        static bool StorageError(Exception error) { return error is IOException || error is UnauthorizedAccessException || error is SecurityException || error is CryptographicException; }
    }
}
