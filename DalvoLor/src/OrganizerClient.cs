using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// Talks to the receive assistant's local service: one JSON line {operation, payload} per
    /// connection on a pipe beside the session broker's, and one JSON object back
    /// ({ok, error, settings, ...}).
    /// </summary>
    internal static class OrganizerClient
    {
        internal const string NotReady = "整理服务暂未就绪，请稍后重试";

        internal static string PipeName { get { return SessionBrokerProtocol.PipeName + ".organizer"; } }

        /// <summary>
        /// For the user's own requests. A service that is not listening yet, or drops the
        /// connection while it starts, answers {ok:false, error:NotReady}, which callers wait on
        /// and retry. stillCurrent is checked before sending and after the reply, so a request of
        /// a session that has ended is neither sent nor answered.
        /// </summary>
        public static async Task<Dictionary<string, object>> RequestAsync(string operation, object payload,
            CancellationToken cancellationToken, Func<bool> stillCurrent = null)
        {
            if (stillCurrent != null && !stillCurrent()) throw new OperationCanceledException("账号已变化，已停止此整理请求。");
            Dictionary<string, object> result;
            try { result = await SendAsync(operation, payload, cancellationToken).ConfigureAwait(false); }
            catch (Exception error) when ((error is TimeoutException || error is IOException) && !cancellationToken.IsCancellationRequested)
            {
                result = new Dictionary<string, object> { ["ok"] = false, ["error"] = NotReady };
            }
            if (stillCurrent != null && !stillCurrent()) throw new OperationCanceledException("账号已变化，已忽略此整理结果。");
            return result;
        }

        /// <summary>
        /// For the platform's own session messages; an absent service throws.
        /// </summary>
        public static async Task<Dictionary<string, object>> SendAsync(string operation, object body, CancellationToken cancellationToken)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = SessionBrokerProtocol.MaxLineLength };
            string line = serializer.Serialize(new Dictionary<string, object> { ["operation"] = operation, ["payload"] = body });
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            using (cancellationToken.Register(pipe.Dispose))
            {
                try
                {
                    await pipe.ConnectAsync(2000, cancellationToken).ConfigureAwait(false);
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true))
                    {
                        await writer.WriteLineAsync(line).ConfigureAwait(false);
                        string reply = await SessionBrokerProtocol.ReadLineAsync(reader).ConfigureAwait(false);
                        return serializer.Deserialize<Dictionary<string, object>>(reply)
                            ?? throw new InvalidDataException("整理服务返回了无法识别的数据。");
                    }
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // Disposing the pipe surfaces as IOException or ObjectDisposedException; the
                    // caller sees its own cancellation instead.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw;
                }
            }
        }
    }
}
