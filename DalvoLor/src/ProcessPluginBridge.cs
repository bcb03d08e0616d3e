/*
 * Runs a separately launched font service process and exchanges one JSON object per line with it
 * over standard input and output. FontCoreClient takes a one-slot gate for every call, checks the
 * access ticket and local access revision, and starts the process only after FontCoreTrust has
 * locked and hash-checked each file in a signed manifest. It sends session.open whenever the
 * ticket or revision differs from the last open, then forwards the request and checks the reply's
 * shape and id. A failure retires the process by closing its input, and ReapExited clears the
 * per-process state once it has exited. FontListSnapshot separately keeps the last non-empty font
 * list per core version, encrypted for the current user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    internal sealed class FontCoreClient
    {
        /// <summary>
        /// Request cap in UTF-8 bytes, checked before writing. The response cap also bounds the
        /// serializer and each line read from the service.
        /// </summary>
        internal const int MaximumRequestBytes = 1024 * 1024;
        internal const int MaximumResponseBytes = 32 * 1024 * 1024;
        /// <summary>
        /// One-slot gate so RequestAsync and CloseAsync never interleave on the single pipe; the
        /// fields below change only while it is held.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaximumResponseBytes, RecursionLimit = 32 };
        /// <summary>
        /// Process, trust, installed and reader are set together in Start and cleared together in
        /// ReapExited.
        /// </summary>
        private Process process;
        private FontCoreTrust trust;
        private PlatformProductState installed;
        private FontCoreLineReader reader;
        /// <summary>
        /// Ticket and revision for which session.open last succeeded. Emptying either forces a new
        /// session.open before the next request.
        /// </summary>
        private string ticket = "";
        private string accessRevision = "";
        /// <summary>
        /// Set when BeginRetire closed a live process's input; cleanupPending is set when
        /// session.close was refused. Either one blocks new requests until the process has exited.
        /// </summary>
        private bool retiring;
        private bool cleanupPending;

        /// <summary>
        /// Steps run in order: reap an exited process, refuse while stopping, check access, retire
        /// a process launched for a different install, start if none, open a session if needed,
        /// then send. A caller cancellation in the gate wait happens before the try, so the gate is
        /// not released for a slot it never got.
        /// </summary>
        internal async Task<Dictionary<string, object>> RequestAsync(PlatformProductState state, SessionBrokerResponse access, string method, object parameters, CancellationToken cancellation)
        {
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                // Reaping first lets a process that exited on its own clear retiring and
                // cleanupPending, so a fresh one can start below.
                ReapExited();
                if (retiring || cleanupPending)
                {
                    throw new FontCoreException("CORE_STOPPING", "字体服务正在结束上一项操作，请稍后重试退出。");
                }
                // An empty revision counts as no local access.
                string revision = LocalAccessRevision.Read(PlatformLocations.LocalPlatformRoot);
                // Verify gets the ticket bound to account, device, installed version and the
                // current Unix time; a result of zero is treated as no access.
                if (!access.Ok || access.Status != "authorized" ||
                    access.ProductKey != "erp-font-manager" || revision.Length == 0 ||
                    LocalAccessTicket.Verify(access.Ticket, "erp-font-manager", access.AccountId,
                        access.DeviceId, state.Version, DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        null, null) == 0L)
                {
                    throw new FontCoreException("ACCESS_REQUIRED", "请在平台确认字体工具的使用权限后重试。");
                }
                // If the running process was launched for different install state, its input is
                // closed and the validation error reaches the caller; the next call starts anew
                // once it has exited.
                if (process != null && installed != null)
                {
                    try
                    {
                        ProcessPluginContract.ValidateUnchangedLaunch(installed, state);
                    }
                    catch
                    {
                        BeginRetire();
                        throw;
                    }
                }
                if (process == null)
                {
                    Start(state);
                }
                // Right after Start both stored values are empty, so the first request on a new
                // process always opens a session.
                if (!string.Equals(ticket, access.Ticket, StringComparison.Ordinal) ||
                    accessRevision != revision)
                {
                    using (Process parent = Process.GetCurrentProcess())
                    {
                        // The parent's id and its start time, as UTC file-time ticks in invariant
                        // culture, go with the ticket; a failure reply becomes a
                        // FontCoreException.
                        RequireSuccess(await ExchangeAsync("session.open",
                            new { ticket = access.Ticket, accountId = access.AccountId,
                                deviceId = access.DeviceId, parentProcessId = parent.Id,
                                parentStartTimeUtcTicks = parent.StartTime.ToUniversalTime()
                                    .ToFileTimeUtc().ToString(CultureInfo.InvariantCulture) },
                            15000, cancellation).ConfigureAwait(false));
                        // If the revision changed during the open, the stored values are left
                        // alone, so the next call opens a session again.
                        if (revision != LocalAccessRevision.Read(
                            PlatformLocations.LocalPlatformRoot))
                        {
                            throw new FontCoreException("ACCESS_REQUIRED", "账号状态已改变，正在恢复字体授权。");
                        }
                        ticket = access.Ticket;
                        accessRevision = revision;
                    }
                }
                return await ExchangeAsync(method, parameters,
                    TimeoutFor(method), cancellation).ConfigureAwait(false);
            }
            catch (FontCoreException)
            {
                // With cleanupPending set, the stopping error above leaves the process running
                // instead of closing its input a second time.
                if (!cleanupPending)
                {
                    BeginRetire();
                }
                throw;
            }
            catch (OperationCanceledException)
            {
                BeginRetire();
                throw new FontCoreException("CORE_TIMEOUT", "字体操作未在限定时间内完成，结果尚不确定。请先查看目标软件，再重试。");
            }
            catch
            {
                BeginRetire();
                throw;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Locks and verifies the files, requires the stored install state to match the given one,
        /// then launches with redirected streams and strict UTF-8 decoding. The started process's
        /// image path must equal the verified executable, ignoring case.
        /// </summary>
        private void Start(PlatformProductState state)
        {
            FontCoreTrust opened = FontCoreTrust.Open(state);
            try
            {
                // A missing stored state becomes an IOException.
                PlatformProductState current = new PlatformStateStore(null).Read("erp-font-manager") ?? throw new IOException("字体安装状态已改变，请重新打开。");
                ProcessPluginContract.ValidateUnchangedLaunch(state, current);
                ProcessStartInfo info = ProductSessionEnvironment.Configure(new ProcessStartInfo
                {
                    FileName = opened.Executable,
                    WorkingDirectory = Path.GetDirectoryName(opened.Executable),
                    Arguments = "--platform-service",
                    CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = new UTF8Encoding(false, true),
                    StandardErrorEncoding = new UTF8Encoding(false, true)
                }, state);
                process = Process.Start(info) ?? throw new IOException("字体服务未能启动。");
                if (!string.Equals(PlatformUpdateGuard.ReadProcessPath(process.Id), opened.Executable, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("字体服务进程身份不符。");
                }
                // These stay unset until the identity check passes.
                trust = opened; installed = state;
                reader = new FontCoreLineReader(process.StandardOutput);
                // Empty values force session.open on the new process.
                ticket = "";
                accessRevision = "";
                // Error output is read and thrown away in the background, so the child cannot
                // stall on a full error pipe.
                _ = DrainDiagnosticsAsync(process.StandardError);
            }
            catch
            {
                // Without a process only the file locks need releasing. With one, trust is kept so
                // ReapExited frees the locks after exit.
                if (process == null)
                {
                    opened.Dispose();
                }
                else
                {
                    trust = opened; BeginRetire();
                }
                throw;
            }
        }

        /// <summary>
        /// Reads until end of stream; IO and disposal errors end it quietly, since the stream goes
        /// away when the process is reaped.
        /// </summary>
        private static async Task DrainDiagnosticsAsync(StreamReader reader)
        {
            char[] buffer = new char[1024];
            try
            {
                while (await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false) != 0)
                {
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Milliseconds per method. Example: fonts.apply gives 125000, fonts.list gives 60000, and
        /// any other name gives 15000.
        /// </summary>
        internal static int TimeoutFor(string method)
        {
            if (method == "fonts.apply")
            {
                return 125000;
            }
            return method == "fonts.list" || method == "fonts.import" || method == "fonts.importFolder" ? 60000 : 15000;
        }

        /// <summary>
        /// Writes one request line and reads one reply line, racing each step against a task on a
        /// linked deadline token. When the deadline wins, an OperationCanceledException is thrown
        /// and the write, flush or read is left pending. The caller then retires the process.
        /// </summary>
        private async Task<Dictionary<string, object>> ExchangeAsync(string method, object parameters, int timeout, CancellationToken cancellation)
        {
            Process target = process ?? throw new IOException("字体服务尚未启动。");
            // A fresh 32-hex-digit id ties the reply to this request.
            string id = Guid.NewGuid().ToString("N");
            string encodedRequest = json.Serialize(new { id, method, parameters });
            // Measured before the newline is added, against the 1 MiB cap.
            if (Encoding.UTF8.GetByteCount(encodedRequest) > MaximumRequestBytes)
            {
                throw new InvalidDataException("本次字体操作内容过多，请分批处理。");
            }
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                deadline.CancelAfter(timeout);
                // An infinite delay never completes on its own; it only turns cancelled when the
                // deadline or the caller fires.
                Task stopped = Task.Delay(Timeout.Infinite, deadline.Token);
                byte[] bytes = new UTF8Encoding(false, true).GetBytes(encodedRequest + "\n");
                Task write = target.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length);
                // If the delay task finished first, the deadline token is cancelled, so the next
                // line throws.
                if (await Task.WhenAny(write, stopped).ConfigureAwait(false) != write)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                }
                await write.ConfigureAwait(false);
                Task flush = target.StandardInput.BaseStream.FlushAsync();
                if (await Task.WhenAny(flush, stopped).ConfigureAwait(false) != flush)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                }
                await flush.ConfigureAwait(false);
                Task<string> read = (reader ?? throw new IOException("字体服务读取通道未就绪。"))
                    .ReadAsync(MaximumResponseBytes);
                if (await Task.WhenAny(read, stopped).ConfigureAwait(false) != read)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                }
                string line = await read.ConfigureAwait(false);
                // A reply that arrives after the deadline still counts as a timeout.
                deadline.Token.ThrowIfCancellationRequested();
                return ParseResponse(line, id);
            }
        }

        /// <summary>
        /// A reply must have a string id equal to the request's, a bool ok, no status key and
        /// exactly three keys. Success also needs result. Failure needs an error object holding
        /// only code and message, with the limits below. Example: code "E" fails because the
        /// pattern needs two to sixty-four characters.
        /// </summary>
        internal static Dictionary<string, object> ParseResponse(string line, string id)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumResponseBytes, RecursionLimit = 32 };
            Dictionary<string, object> response = serializer.Deserialize<Dictionary<string, object>>(line);
            if (response == null || !response.TryGetValue("id", out object actual) || !(actual is string) || !Equals(actual, id) ||
                !response.TryGetValue("ok", out object ok) || !(ok is bool) || response.ContainsKey("status"))
            {
                throw new InvalidDataException("字体服务响应与请求不匹配。");
            }
            if ((bool)ok)
            {
                if (response.Count != 3 || !response.ContainsKey("result"))
                {
                    throw new InvalidDataException("字体服务响应格式无效。");
                }
            }
            else if (response.Count != 3 || !response.TryGetValue("error", out object error) ||
                !(error is Dictionary<string, object> failure) || failure.Count != 2 ||
                !failure.TryGetValue("code", out object code) || !(code is string text) ||
                !Regex.IsMatch(text, "^[A-Z][A-Z0-9_]{1,63}$", RegexOptions.CultureInvariant) ||
                !failure.TryGetValue("message", out object detail) || !(detail is string message) ||
                message.Length < 1 || message.Length > 500 || Array.Exists(message.ToCharArray(), char.IsControl))
            {
                throw new InvalidDataException("字体服务错误响应格式无效。");
            }
            return response;
        }

        /// <summary>
        /// Runs only on replies that passed ParseResponse, so the casts on error, code and message
        /// hold.
        /// </summary>
        private static void RequireSuccess(Dictionary<string, object> response)
        {
            if (Equals(response["ok"], true))
            {
                return;
            }
            var error = (Dictionary<string, object>)response["error"];
            throw new FontCoreException((string)error["code"], (string)error["message"]);
        }

        /// <summary>
        /// Closes the child's input as an end-of-input signal rather than killing it. Retiring is
        /// marked only when a process exists, and it is reaped at once if it has already exited.
        /// </summary>
        private void BeginRetire()
        {
            ticket = "";
            retiring = process != null;
            try
            {
                process?.StandardInput.BaseStream.Close();
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            ReapExited();
        }

        /// <summary>
        /// Does nothing while the process is still running. After exit it disposes the process,
        /// releases the file locks and resets every per-process field and both flags.
        /// </summary>
        private void ReapExited()
        {
            if (process == null || !process.HasExited)
            {
                return;
            }
            process.Dispose();
            process = null;
            trust?.Dispose();
            trust = null;
            installed = null;
            reader = null;
            ticket = "";
            retiring = false;
            cleanupPending = false;
        }

        /// <summary>
        /// Returns true once no process remains. Unless already retiring, it sends session.close
        /// with a two-second limit. A refusal sets cleanupPending and returns false, leaving the
        /// process running; an exception falls through to retirement. The process is then given up
        /// to five seconds to exit.
        /// </summary>
        internal async Task<bool> CloseAsync()
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                ReapExited();
                if (process == null)
                {
                    return true;
                }
                if (!retiring)
                {
                    try
                    {
                        var response = await ExchangeAsync("session.close", new { }, 2000, CancellationToken.None).ConfigureAwait(false);
                        if (!Equals(response["ok"], true))
                        {
                            cleanupPending = true;
                            ticket = "";
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                BeginRetire();
                if (process != null)
                {
                    // WaitForExit blocks, so it runs on the thread pool; it returns on exit or
                    // after 5000 ms.
                    await Task.Run(() => process.WaitForExit(5000)).ConfigureAwait(false);
                }
                ReapExited();
                // False means the process outlived the wait and stays tracked as retiring.
                return process == null;
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// Keeps an 8 K-char buffer across calls, so text after a newline stays for the next read.
    /// </summary>
    internal sealed class FontCoreLineReader
    {
        private readonly TextReader source;
        private readonly char[] buffer = new char[8 * 1024];
        private int offset;
        private int count;

        internal FontCoreLineReader(TextReader source)
        {
            this.source = source;
        }

        /// <summary>
        /// Scans for a newline, appending each chunk and refilling when the buffer runs out. End of
        /// stream throws even mid-line. Example: buffer "a\nb" with offset 0 and count 3: the scan
        /// stops at 1, "a" is appended, the loop ends since offset differs from count, and offset
        /// moves to 2 for the next call.
        /// </summary>
        internal async Task<string> ReadAsync(int maximum)
        {
            var text = new StringBuilder();
            do
            {
                if (offset == count)
                {
                    count = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    offset = 0;
                    if (count == 0)
                    {
                        throw new EndOfStreamException("字体服务连接已结束。");
                    }
                }
                int start = offset;
                while (offset < count && buffer[offset] != '\n')
                {
                    offset++;
                }
                // Checks characters per chunk to stop growth early; the UTF-8 byte count is
                // checked once the line is complete.
                if (text.Length + (offset - start) > maximum)
                {
                    throw new InvalidDataException("字体服务响应过长。");
                }
                text.Append(buffer, start, offset - start);
            } while (offset == count);
            // Skips past the newline itself.
            offset++;
            // One trailing carriage return is dropped, so CRLF lines parse too.
            if (text.Length != 0 && text[text.Length - 1] == '\r')
            {
                text.Length--;
            }
            var result = text.ToString();
            if (Encoding.UTF8.GetByteCount(result) > maximum)
            {
                throw new InvalidDataException("字体服务响应过长。");
            }
            return result;
        }
    }

    /// <summary>
    /// Carries a code, either from the service's error reply or set locally, beside the user
    /// message.
    /// </summary>
    internal sealed class FontCoreException : Exception
    {
        internal string Code { get; }

        internal FontCoreException(string code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Holds read-share FileStreams on the signed manifest and every listed file for the service's
    /// lifetime, so other processes cannot write to them while it runs; Dispose releases them.
    /// </summary>
    internal sealed class FontCoreTrust : IDisposable
    {
        private readonly List<FileStream> files = new List<FileStream>();

        /// <summary>
        /// Checks product key and login need, resolves and places the executable, and reads the
        /// integrity file under lock. It then verifies it against the catalog config beside the
        /// app. The manifest must be schema and protocol 1, match key and version, list 1 to 32
        /// distinct paths including the entry path, and each file must match its size and SHA-256.
        /// </summary>
        internal static FontCoreTrust Open(PlatformProductState state)
        {
            if (state.ProductKey != "erp-font-manager" || !state.RequiresLogin)
            {
                throw new InvalidDataException("字体组件安装身份无效，请从平台修复。");
            }
            var opened = new FontCoreTrust();
            try
            {
                opened.Executable = ProductTransactionEngine.ResolveExecutable(state);
                ProcessPluginContract.ValidateOwnedExecutableLocation(state, opened.Executable);
                string root = Path.GetFullPath(state.ActiveVersionDirectory);
                string signed = opened.ReadLocked(root, "font-core-integrity.json", 1024 * 1024);
                var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
                CatalogSource catalog = serializer.Deserialize<CatalogSource>(File.ReadAllText(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"), Encoding.UTF8))
                    ?? throw new InvalidDataException("缺少平台组件验签配置。");
                Manifest manifest = serializer.Deserialize<Manifest>(CatalogSecurity.VerifyPayload(signed, catalog)) ?? throw new InvalidDataException("字体组件签名清单无效。");
                if (manifest.SchemaVersion != 1 || manifest.ProtocolVersion != 1 ||
                    manifest.ProductKey != "erp-font-manager" || manifest.Version != state.Version ||
                    manifest.Files == null || manifest.Files.Count < 1 || manifest.Files.Count > 32 ||
                    manifest.Files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count ||
                    !manifest.Files.Any(file => string.Equals(file.Path.Replace('\\', '/'),
                        state.EntryRelativePath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException("字体组件签名身份与安装版本不符，请修复字体组件。");
                }
                foreach (ProductComponentFile file in manifest.Files)
                {
                    if (file.SizeBytes < 1 || file.Sha256 == null || file.Sha256.Length != 64 ||
                        file.Sha256.Any(c => !Uri.IsHexDigit(c)))
                    {
                        throw new InvalidDataException("字体组件文件清单无效。");
                    }
                    // Locked before hashing, so the content hashed is the content kept locked.
                    FileStream source = opened.Lock(root, file.Path);
                    using (SHA256 sha = SHA256.Create())
                    {
                        // BitConverter gives dash-separated hex; without dashes it is 64
                        // characters, compared ignoring case.
                        string actual = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "");
                        if (source.Length != file.SizeBytes || !string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("字体组件文件已变化，请从平台修复后重试。");
                        }
                    }
                }
                return opened;
            }
            catch
            {
                // Releases every stream opened so far.
                opened.Dispose();
                throw;
            }
        }

        internal string Executable { get; private set; } = "";

        /// <summary>
        /// The stream is listed before returning, so Dispose closes it even if a later check
        /// throws.
        /// </summary>
        private FileStream Lock(string root, string relative)
        {
            var stream = new FileStream(Contained(root, relative), FileMode.Open, FileAccess.Read, FileShare.Read);
            files.Add(stream);
            return stream;
        }

        /// <summary>
        /// Rejects blank, rooted or colon-bearing paths and any empty, dot or dot-dot segment;
        /// "a//b" fails on its empty segment. The full path must lie under root plus a separator.
        /// Every entry from the file up to the volume root must not be a reparse point.
        /// </summary>
        internal static string Contained(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') ||
                relative.Split(new[] { '/', '\\' }).Any(part => part == ".." || part == "." || part.Length == 0))
            {
                throw new InvalidDataException("字体组件路径无效。");
            }
            string combined = Path.GetFullPath(Path.Combine(root, relative));
            if (!combined.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("字体组件路径越界。");
            }
            FileSystemInfo entry = new FileInfo(combined);
            while (entry != null)
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("字体组件路径不能经过链接。");
                }
                entry = entry is FileInfo file ? file.Directory : ((DirectoryInfo)entry).Parent;
            }
            return combined;
        }

        /// <summary>
        /// The reader leaves the stream open, so the lock outlives the read; the size must be 1
        /// byte to maximum.
        /// </summary>
        private string ReadLocked(string root, string relative, int maximum)
        {
            FileStream source = Lock(root, relative);
            if (source.Length < 1 || source.Length > maximum)
            {
                throw new InvalidDataException("字体组件签名清单大小无效。");
            }
            using (StreamReader reader = new StreamReader(source, new UTF8Encoding(false, true), false, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }

        internal sealed class Manifest
        {
            public int SchemaVersion { get; set; }
            public int ProtocolVersion { get; set; }
            public string ProductKey { get; set; } = "";
            public string Version { get; set; } = "";
            public List<ProductComponentFile> Files { get; set; } = new List<ProductComponentFile>();
        }

        /// <summary>
        /// Safe to call twice; the cleared list makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (FileStream file in files)
            {
                file.Dispose();
            }
            files.Clear();
        }
    }

    internal sealed class FontListSnapshot
    {
        /// <summary>
        /// Applies to both the encrypted file and the decrypted text.
        /// </summary>
        private const int MaximumBytes = 24 * 1024 * 1024;
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OBLETIX.FontListSnapshot.v1");
        private readonly string file = Path.Combine(PlatformLocations.LocalPlatformRoot, "font-list-snapshot.bin");
        /// <summary>
        /// Serializes Save calls only; Read takes no lock.
        /// </summary>
        private readonly object gate = new object();

        private static JavaScriptSerializer Serializer() => new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 40 };

        /// <summary>
        /// Returns the stored result as JSON only for a matching core version with a non-empty
        /// fonts list. A missing file, bad size, failed decryption or missing key all give null.
        /// </summary>
        internal string Read(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }
            try
            {
                var info = new FileInfo(file);
                if (!info.Exists || info.Length <= 0 || info.Length > MaximumBytes)
                {
                    return null;
                }
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
                if (plain.Length > MaximumBytes)
                {
                    return null;
                }
                var snapshot = Serializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
                return Equals(snapshot["schemaVersion"], 1) && Equals(snapshot["coreVersion"], version) &&
                    snapshot["result"] is Dictionary<string, object> result &&
                    result["fonts"] is IList list && list.Count > 0
                    ? Serializer().Serialize(result)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Skips a blank version, a missing or empty fonts list, or a result marked refreshing. It
        /// rewrites only when the fonts differ from the stored snapshot for this version, writing a
        /// temp file and then replacing or moving it into place. Errors are ignored.
        /// </summary>
        internal void Save(string version, Dictionary<string, object> result)
        {
            if (string.IsNullOrWhiteSpace(version) || !result.TryGetValue("fonts", out object value) ||
                !(value is IList fonts) || fonts.Count == 0 ||
                (result.TryGetValue("refreshing", out object refreshing) && Equals(refreshing, true)))
            {
                return;
            }
            lock (gate)
            {
                try
                {
                    var serializer = Serializer();
                    string existing = Read(version);
                    // Only fonts are compared, so changes elsewhere in the result alone do not
                    // trigger a write.
                    if (existing != null && serializer.Serialize(serializer.Deserialize<Dictionary<string, object>>(existing)["fonts"]) == serializer.Serialize(fonts))
                    {
                        return;
                    }
                    byte[] plain = Encoding.UTF8.GetBytes(serializer.Serialize(new { schemaVersion = 1, coreVersion = version, result }));
                    if (plain.Length > MaximumBytes)
                    {
                        return;
                    }
                    byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // A random temp name keeps two writers from clashing.
                    string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        File.WriteAllBytes(temporary, protectedBytes);
                        if (File.Exists(file))
                        {
                            File.Replace(temporary, file, null);
                        }
                        else
                        {
                            File.Move(temporary, file);
                        }
                    }
                    finally
                    {
                        // Removes a temp file left by a failed replace or move.
                        if (File.Exists(temporary))
                        {
                            File.Delete(temporary);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
