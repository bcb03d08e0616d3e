using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Membership checks use ordinal comparison, so a method name matches only when its case
        /// and characters are exactly the same.
        /// </summary>
        private static readonly HashSet<string> FontMethods = new HashSet<string>(StringComparer.Ordinal)
        {
            "fonts.list", "fonts.import", "fonts.importFolder", "fonts.favorite", "fonts.preview", "fonts.apply",
            "categories.list", "categories.create", "categories.rename", "categories.delete", "categories.assign",
            "hosts.list", "fonts.selection", "cloud.sync", "backups.manage"
        };

        /// <summary>
        /// Read once, when the type is initialised, and shared by every window instance.
        /// </summary>
        private static readonly string AppVersion = ReadApplicationVersion();
        /// <summary>
        /// Each Lazy builds its data URI on the first read of Value and reuses it after that. The
        /// default Lazy mode also keeps concurrent first reads from running the loader twice.
        /// </summary>
        private static readonly Lazy<string> PhotoIconDataUri = new Lazy<string>(ReadPhotoIconDataUri);
        private static readonly Lazy<string> PrintIconDataUri = new Lazy<string>(() => ReadProductIconDataUri("DalvoLor.print-product-icon.png"));
        /// <summary>
        /// The blue and orange logos differ only in the flag passed to LoadLogoDataUri.
        /// </summary>
        private static readonly Lazy<string> BlueLogoDataUri = new Lazy<string>(() => LoadLogoDataUri(false));
        private static readonly Lazy<string> OrangeLogoDataUri = new Lazy<string>(() => LoadLogoDataUri(true));

        /// <summary>
        /// Wraps a raw window handle so it can be passed as the owner argument that WinForms
        /// dialogs accept.
        /// </summary>
        private sealed class FontDialogOwner : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; }

            internal FontDialogOwner(IntPtr handle)
            {
                Handle = handle;
            }
        }

        private sealed class PreparedInvite
        {
            public string Path;
            public InvitePackageDescriptor Descriptor = new InvitePackageDescriptor();
            /// <summary>
            /// Starts as an empty string rather than null, so readers can use it before a link has
            /// been assigned.
            /// </summary>
            public string ShareUrl = "";
        }

        private sealed class InviteUpdateRequest
        {
            public AccountSession Owner;
            public PreparedInvite Prepared;
            /// <summary>
            /// Each request gets a fresh GUID in the "N" format: 32 hex digits with no hyphens.
            /// </summary>
            public string Id = Guid.NewGuid().ToString("N");
            /// <summary>
            /// Set in UTC to five minutes after the object is created.
            /// </summary>
            public DateTime Expires = DateTime.UtcNow.AddMinutes(5);
        }

        private async Task HandleOrganizerAsync(string operation, Dictionary<string, object> message)
        {
            // Captured before any await, so the usage record written later uses the owner as it
            // was when the request began.
            string usageOwner = sessionBroker.Usage.CaptureOwner();
            // For example, "receiver-start" becomes "receiver.start". The explicit
            // "organizer-save" case yields the same result the replacement would.
            string feature = operation == "organizer-save" ? "organizer.save" : operation.Replace('-', '.');
            try
            {
                // Without a session owner, the account settings open and nothing is posted back to
                // the web view.
                if (string.IsNullOrWhiteSpace(OrganizerSessionOwner()))
                {
                    OpenAccountSettings();
                    return;
                }
                if (operation == "organizer-browse")
                {
                    using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
                    {
                        Description = "选择整理文件保存位置，将自动创建整理文件夹"
                    })
                    {
                        // A result is posted only when the user confirms a folder. Cancelling the
                        // dialog sends no message.
                        if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // The null-conditional chain drops the message without error if the
                            // web view or its core is not ready.
                            productsWebView?.CoreWebView2?.PostWebMessageAsJson(webSerializer.Serialize(new
                            {
                                kind = "organizer-folder",
                                path = folderBrowserDialog.SelectedPath
                            }));
                        }
                    }
                    return;
                }
                if (operation == "organizer-open-folder")
                {
                    // Reads the current settings and opens the "output" path through the shell,
                    // but only when that directory exists. In every other case it does nothing.
                    Dictionary<string, object> current = await OrganizerClient.RequestAsync("organizer-settings", null, lifetime.Token);
                    object settingsValue;
                    object output;
                    if (current.TryGetValue("settings", out settingsValue) && settingsValue is Dictionary<string, object> settings && settings.TryGetValue("output", out output) && Directory.Exists(Convert.ToString(output)))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = Convert.ToString(output),
                            UseShellExecute = true
                        });
                    }
                    return;
                }
                // Unlisted operations throw here. The catch below turns that into a failure reply
                // flagged daemonUnavailable.
                if (Array.IndexOf(new string[7] { "organizer-settings", "organizer-save", "receiver-recover", "receiver-recover-cancel", "receiver-start", "receiver-stop", "contacts-list" }, operation) < 0)
                {
                    throw new InvalidOperationException("不支持的整理操作。");
                }
                object payload;
                // If the message has no payload, null is forwarded to the client.
                message.TryGetValue("payload", out payload);
                Dictionary<string, object> result = await OrganizerClient.RequestAsync(operation, payload, lifetime.Token);
                if (PlatformUsageContract.IsFeature("receive-assistant", feature))
                {
                    object ok;
                    // Counts as success only when "ok" holds a boxed true. A missing or
                    // non-boolean "ok" is recorded as failure.
                    sessionBroker.Usage.Record(usageOwner, "receive-assistant", "feature", feature, (result.TryGetValue("ok", out ok) && object.Equals(ok, true)) ? "success" : "failure");
                }
                if (operation == "contacts-list")
                {
                    // The contact list is posted as returned, under its own message kind, without
                    // the ok check below.
                    productsWebView?.CoreWebView2?.PostWebMessageAsJson(webSerializer.Serialize(new
                    {
                        kind = "organizer-contacts",
                        state = result
                    }));
                    return;
                }
                object okValue;
                // Only an explicit false short-circuits here. A reply that has no "ok" key
                // continues on as a success.
                if (result.TryGetValue("ok", out okValue) && object.Equals(okValue, false))
                {
                    SendOrganizer(result, operation);
                    return;
                }
                if (operation != "organizer-settings" && operation != "organizer-save")
                {
                    // Receiver and recovery operations reply with fresh settings instead of their
                    // own result. For example, a successful "receiver-start" triggers a second
                    // "organizer-settings" request, and that reply is sent tagged
                    // "receiver-start".
                    result = await OrganizerClient.RequestAsync("organizer-settings", null, lifetime.Token);
                }
                SendOrganizer(result, operation);
            }
            catch (Exception ex)
            {
                // Any exception ends up here, including an unsupported operation or cancellation
                // through lifetime.Token, and is reported to the page as a failure.
                SendOrganizer(new
                {
                    ok = false,
                    message = FriendlyError(ex, "HandleOrganizerAsync"),
                    daemonUnavailable = true
                }, operation);
            }
        }
    }
}
