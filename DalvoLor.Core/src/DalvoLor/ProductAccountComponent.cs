/*
 * Finds the account component folder and drives its two executables. One is opened as a window for
 * a chosen account action. The other runs as a short-lived child process that takes a JSON request
 * on standard input and returns a JSON response on standard output. Both launches use
 * ComponentRoot as the executable folder and the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoLor
{
    /// <summary>
    /// Plain data holder for a runtime pack reference plus source and target relative paths, all
    /// defaulting to non-null empty values.
    /// </summary>
    public sealed class CopiedRuntimeSnapshot
    {
        public RuntimePackExactReference Reference { get; set; } = new RuntimePackExactReference();
        public string RelativePath { get; set; } = "";
        public string TargetRelativePath { get; set; } = "";
    }
    public static class ProductAccountComponent
    {
        public static string ComponentRoot
        {
            get
            {
                string root = StandaloneProductContext.IsEnabled ? StandaloneProductContext.HostRoot : PlatformLocations.ProgramRoot;
                // The running assembly's folder is used only when it is exactly
                // <root>\AccountComponents\<major.minor.build>, compared case-insensitively;
                // version 1.4.2 gives AccountComponents\1.4.2. That folder must also pass the
                // reparse check, and in every other case the product root is used.
                string baseRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/');
                string version = typeof(ProductAccountComponent).Assembly.GetName().Version?.ToString(3) ?? "";
                string shared = Path.GetFullPath(Path.Combine(root, "AccountComponents", version)).TrimEnd('\\', '/');
                if (baseRoot.Equals(shared, StringComparison.OrdinalIgnoreCase)) { ManagedProductDataPaths.RequireNoReparse(baseRoot); return baseRoot; }
                return root;
            }
        }
        public static void Open(string product, string action, bool continueProduct)
        {
            // Forwards with owner process 0, which leaves --owner-pid off the command line.
            Open(product, action, continueProduct, 0);
        }
        public static void Open(string product, string action = "login", bool continueProduct = false, uint ownerProcessId = 0)
        {
            product = PlatformStateStore.SafeProductKey(product);
            // Only this fixed set of actions is accepted, so action goes onto the command line
            // unquoted while product goes through Quote.
            if (action != "login" && action != "switch" && action != "about" && action != "feedback" && action != "security" && action != "devices" && action != "recharge" && action != "history" && action != "membership" && action != "banner-payment") throw new ArgumentException("账号操作无效。");
            string executable = Path.Combine(ComponentRoot, "DalvoLor.AccountWindow.exe");
            if (!File.Exists(executable)) throw new FileNotFoundException("账号组件缺失，请修复软件后重试。", executable);
            // Product key p, action switch, continueProduct true and owner 42 give --product
            // <quoted p> --action switch --continue-product --owner-pid 42. The started process is
            // not awaited.
            var start = new ProcessStartInfo { FileName = executable, Arguments = "--product " + PlatformLaunchRouting.Quote(product) + " --action " + action + (continueProduct ? " --continue-product" : "") + (ownerProcessId > 0 ? " --owner-pid " + ownerProcessId : ""), UseShellExecute = false, WorkingDirectory = ComponentRoot };
            Process.Start(start);
        }
        public static async Task<SessionBrokerResponse> SendAsync(SessionBrokerRequest request, int milliseconds, CancellationToken cancellation)
        {
            string executable = Path.Combine(ComponentRoot, "DalvoLor.AccountRequest.exe");
            // A missing executable yields a status response instead of an exception, so callers
            // handle it like any other broker reply.
            if (!File.Exists(executable)) return new SessionBrokerResponse { Status = "component_missing", Message = "账号组件缺失，请修复软件后重试。" };
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
            // Both limits count characters: 2 MiB for the serialized request and 2 MiB for the
            // accumulated response.
            string input = serializer.Serialize(request); if (input.Length > 2 * 1024 * 1024) throw new InvalidDataException("账号请求过大。");
            using (var process = new Process { StartInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = ComponentRoot, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false) } })
            {
                if (!process.Start()) throw new IOException("账号组件未能启动。");
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // The linked source fires on either the caller's token or the time limit. Its
                    // callback kills the child, which closes standard output and ends the read
                    // loop.
                    timeout.CancelAfter(milliseconds);
                    using (timeout.Token.Register(() => { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }))
                    {
                        try
                        {
                            // Writing runs on its own task while output is read here, so neither
                            // side blocks on a full pipe; closing stdin tells the child the input
                            // has ended.
                            var write = Task.Run(async () => { byte[] data = Encoding.UTF8.GetBytes(input + "\n"); await process.StandardInput.BaseStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false); await process.StandardInput.BaseStream.FlushAsync().ConfigureAwait(false); process.StandardInput.BaseStream.Close(); });
                            var output = new StringBuilder(); var buffer = new char[4096]; int count;
                            while ((count = await process.StandardOutput.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0) { output.Append(buffer, 0, count); if (output.Length > 2 * 1024 * 1024) throw new InvalidDataException("账号响应过大。"); }
                            // After a kill the loop ends normally, so the token check turns a
                            // timeout or cancellation into OperationCanceledException instead of
                            // parsing partial output. A null deserialized result becomes an
                            // IOException.
                            await write.ConfigureAwait(false); timeout.Token.ThrowIfCancellationRequested(); return serializer.Deserialize<SessionBrokerResponse>(output.ToString()) ?? throw new IOException("账号响应无效。");
                        }
                        finally
                        {
                            try
                            {
                                if (!process.HasExited)
                                {
                                    // Kills any child still running, for example after an
                                    // oversized response, and waits up to two seconds for it to
                                    // exit.
                                    process.Kill();
                                    process.WaitForExit(2000);
                                }
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }
                    }
                }
            }
        }
    }
}
