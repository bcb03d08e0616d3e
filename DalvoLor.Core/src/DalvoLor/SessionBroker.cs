using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// The broker pipe speaks one JSON line each way (JavaScriptSerializer, UTF-8 without BOM), the
    /// form PlatformStartupProbe uses.
    /// </summary>
    public static class SessionBrokerProtocol
    {
        /// <summary>
        /// Lines are capped at 2 MiB characters: an exported log bundle comes back as about 1.4 MB
        /// of base64.
        /// </summary>
        internal const int MaxLineLength = 2 * 1024 * 1024;
        /// <summary>
        /// Pipe names are machine-wide, so the name carries the user; domain and user names hold no
        /// backslash, which keeps the name valid after Local\ and as a socket name on Mono.
        /// </summary>
        private static readonly string User = Environment.UserDomainName + "." + Environment.UserName;
        public static string PipeName { get { return StandaloneProductContext.IsEnabled ? StandaloneProductContext.PipePrefix + User : "DalvoLor.SessionBroker." + PlatformRuntimeIdentity.Key + ".v1." + User; } }
        internal static async Task<string> ReadLineAsync(StreamReader reader)
        {
            var result = new StringBuilder(); char[] buffer = new char[4096];
            // One request or reply per connection: the first newline ends it, and a stream closed
            // before it is an incomplete message.
            while (true)
            {
                int read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false); if (read == 0) throw new IOException("会话服务消息不完整。");
                for (int index = 0; index < read; index++) { if (buffer[index] == '\n') return result.ToString().TrimEnd('\r'); if (result.Length == MaxLineLength) throw new InvalidDataException("会话服务消息过大。"); result.Append(buffer[index]); }
            }
        }
    }
    public sealed class SessionBrokerRequest
    {
        public int ProtocolVersion { get; set; } = 1;
        public string Operation { get; set; }
        public string ProductKey { get; set; }
        public string BodyJson { get; set; }
        public string ClientVersion { get; set; }
        public string DeviceId { get; set; }
        public string Method { get; set; }
        public string PathAndQuery { get; set; }
    }
    public sealed class SessionBrokerResponse
    {
        public int ProtocolVersion { get; set; } = 1;
        public bool Ok { get; set; }
        public string Status { get; set; }
        public string Message { get; set; } = "";
        public Dictionary<string, object> Payload { get; set; } = new Dictionary<string, object>();
        public string Ticket { get; set; } = "";
        public int ExpiresInSeconds { get; set; }
        public string ProductKey { get; set; }
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public string DeviceId { get; set; }
        public Dictionary<string, object> Account { get; set; }
        public Dictionary<string, object> Entitlement { get; set; }
        public Dictionary<string, object> License { get; set; }
        public Dictionary<string, object> Device { get; set; }
        public long TrustedUtcSeconds { get; set; }
    }
    public sealed class SessionBrokerClient
    {
        /// <summary>
        /// One request per connection. The timeout covers connect, write and read; when it fires
        /// the pipe is closed and a TimeoutException is thrown, so an absent broker also throws.
        /// </summary>
        public async Task<SessionBrokerResponse> SendAsync(SessionBrokerRequest request, int timeoutMilliseconds, CancellationToken cancellationToken = default(CancellationToken))
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = SessionBrokerProtocol.MaxLineLength };
            string line = serializer.Serialize(request);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var pipe = new NamedPipeClientStream(".", SessionBrokerProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            using (timeout.Token.Register(pipe.Dispose))
            {
                timeout.CancelAfter(timeoutMilliseconds);
                try
                {
                    await pipe.ConnectAsync(timeoutMilliseconds, timeout.Token).ConfigureAwait(false);
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true))
                    {
                        await writer.WriteLineAsync(line).ConfigureAwait(false);
                        string reply = await SessionBrokerProtocol.ReadLineAsync(reader).ConfigureAwait(false); timeout.Token.ThrowIfCancellationRequested();
                        return serializer.Deserialize<SessionBrokerResponse>(reply) ?? throw new InvalidDataException("会话服务返回无效结果。");
                    }
                }
                catch (Exception) when (timeout.IsCancellationRequested)
                {
                    // The closed pipe surfaces as IOException, ObjectDisposedException or a
                    // cancellation; the caller sees its own cancellation or the timeout.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("印广云会话服务未在限定时间内响应。");
                }
            }
        }
    }
    /// <summary>
    /// Serves the broker pipe: each connection carries one request, handed to dispatch with the
    /// caller's process id, and one reply.
    /// </summary>
    public sealed class SessionBrokerTransport : IDisposable
    {
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
        private readonly string pipeName;
        private readonly Func<SessionBrokerRequest, uint, CancellationToken, Task<SessionBrokerResponse>> dispatch;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = SessionBrokerProtocol.MaxLineLength };
        public SessionBrokerTransport(string pipeName, Func<SessionBrokerRequest, uint, CancellationToken, Task<SessionBrokerResponse>> dispatch)
        {
            this.pipeName = pipeName; this.dispatch = dispatch;
        }
        /// <summary>
        /// The first pipe instance is made here, so a name that cannot be served fails Start.
        /// </summary>
        public void Start()
        {
            var first = NewInstance();
            Task.Run(() => ListenAsync(first));
        }
        private NamedPipeServerStream NewInstance()
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        private async Task ListenAsync(NamedPipeServerStream pipe)
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    pipe = pipe ?? NewInstance();
                    using (stop.Token.Register(pipe.Dispose)) await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
                    // The next instance is made as soon as one connects, so callers are served
                    // side by side.
                    var connected = pipe; pipe = null;
                    Task.Run(() => ServeAsync(connected));
                }
                catch (Exception)
                {
                    pipe?.Dispose(); pipe = null;
                    if (!stop.IsCancellationRequested) await Task.Delay(100).ConfigureAwait(false);
                }
            }
            pipe?.Dispose();
        }
        private async Task ServeAsync(NamedPipeServerStream pipe)
        {
            using (pipe)
            using (stop.Token.Register(pipe.Dispose))
            {
                try
                {
                    string line;
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true)) line = await SessionBrokerProtocol.ReadLineAsync(reader).ConfigureAwait(false);
                    uint clientProcessId = ClientProcessId(pipe);
                    SessionBrokerResponse response;
                    try
                    {
                        var request = serializer.Deserialize<SessionBrokerRequest>(line) ?? throw new InvalidDataException("会话请求无效。");
                        // A request read after Dispose is dropped, so no dispatch arrives for a
                        // released owner.
                        if (stop.IsCancellationRequested) return;
                        response = await dispatch(request, clientProcessId, stop.Token).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (!stop.IsCancellationRequested)
                    {
                        // A rejected caller or request is a reply, not a dropped pipe.
                        response = new SessionBrokerResponse { Ok = false, Status = "rejected", Message = ErrorDiagnostic.Clean(exception.Message, 240) };
                    }
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true)) await writer.WriteLineAsync(serializer.Serialize(response)).ConfigureAwait(false);
                    // The pipe stays open until the client has read the reply and closed its end.
                    await pipe.ReadAsync(new byte[1], 0, 1).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A caller that leaves early, or a closed transport, only ends this connection.
                }
            }
        }
        /// <summary>
        /// Where the system cannot tell the caller (no kernel32, as on Mono) 0 is handed on, which
        /// no caller check accepts.
        /// </summary>
        private static uint ClientProcessId(NamedPipeServerStream pipe)
        {
            uint processId;
            try { return GetNamedPipeClientProcessId(pipe.SafePipeHandle, out processId) ? processId : 0; }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException) { return 0; }
        }
        public void Dispose()
        {
            stop.Cancel();
        }
    }
}
