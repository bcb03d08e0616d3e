using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Applies the startup font, the font the font core names as "startupFontId" in the saved
        /// font list, to the target captured with the list request. It goes through
        /// ExecuteFontCommandAsync on the UI thread like a page's fonts.apply (access, install and
        /// session checks, host mapping, diagnostics and usage) and gives up as soon as
        /// AssertFontSession fails. Without a target or a startup font there is nothing to apply.
        /// </summary>
        private async Task TryApplyStartupFontAsync(FontTargetSnapshot target, string owner, int epoch)
        {
            try
            {
                AssertFontSession(owner, epoch, lifetime.Token);
                if (target == null) return;
                string cached = fontListSnapshot.Read(new PlatformStateStore().Read("erp-font-manager")?.Version ?? "");
                if (cached == null
                    || !fontSerializer.Deserialize<Dictionary<string, object>>(cached).TryGetValue("startupFontId", out object value)
                    || !(value is string fontId) || fontId.Length == 0)
                    return;
                AssertFontSession(owner, epoch, lifetime.Token);
                var message = new Dictionary<string, object>
                {
                    ["id"] = "startup-font",
                    ["method"] = "fonts.apply",
                    ["params"] = new Dictionary<string, object> { ["fontId"] = fontId }
                };
                await Dispatcher.InvokeAsync(() =>
                {
                    AssertFontSession(owner, epoch, lifetime.Token);
                    return ExecuteFontCommandAsync(message, reply => { }, kind => { }, target, IntPtr.Zero, CancellationToken.None);
                }).Task.Unwrap();
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                Trace.TraceWarning("Startup font: " + error.GetType().Name);
            }
        }
    }
}
