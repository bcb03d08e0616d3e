using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace DalvoLor.Tests
{
    /// <summary>
    /// The pages, icons and bindings DalvoLor.exe embeds, read from the built assembly the way the
    /// windows read them. Text resources are decoded as strict UTF-8.
    /// </summary>
    public class WebPagesTests
    {
        // Loaded for its manifest only: no type of it is touched, so WPF need not be present.
        private static readonly Lazy<Assembly> Platform = new Lazy<Assembly>(() =>
            Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe")));

        private static Stream Resource(string name)
        {
            var stream = Platform.Value.GetManifestResourceStream(name);
            Assert.True(stream != null, "DalvoLor.exe does not embed " + name);
            return stream;
        }

        private static string Text(string name)
        {
            using (var reader = new StreamReader(Resource(name), new UTF8Encoding(false, true))) return reader.ReadToEnd();
        }

        // Actions of ProductsWebMessageReceived (MainWindow.ProductsWebMessages.cs).
        private static readonly string[] MainActions =
        {
            "user-activity", "ready", "workspace-painted", "set-theme", "organizer-command", "set-preference", "set-product-order",
            "check-platform-update", "update-platform-now", "update-platform-next-start", "refresh-software-catalog", "product-seats",
            "refresh-account-center", "purchase-membership", "partner-action", "refresh-activities", "account-auth",
            "account-send-email-code", "account-send-password-reset-code", "account-password-reset-email", "account-password-reset-qq",
            "account-qq-login", "account-redeem", "payment-request", "open-online-photo", "copy-invite-code", "retry-invite-package",
            "update-invite-package", "cancel-invite-package-update", "copy-invite-package", "reuse-invite-package", "copy-invite-website",
            "copy-activity-link", "invite-history", "open-prerequisite-help", "notice-action", "copy-text", "account-logout",
            "open-feedback", "open-about", "feedback-save", "feedback-add-image", "feedback-remove-image", "feedback-submit",
            "feedback-download-logs", "resolve-install", "primary", "enable", "open", "create-desktop-shortcut", "repair",
            "confirm-clean-data", "install-coreldraw", "confirm-uninstall", "confirm-rollback", "ygyWorkspaceCanRelease"
        };

        // FontWorkspaceWindow's actions ("font-ready" is posted by the host's own wrapper) and the
        // methods of MainWindow.FontMethods.
        private static readonly string[] FontActions =
        {
            "font-command", "font-settings-open", "font-settings-state", "font-backup-state", "font-window-topmost",
            "font-workspace-close", "font-shared-module", "fonts.list", "fonts.import", "fonts.importFolder", "fonts.favorite",
            "fonts.preview", "fonts.apply", "categories.list", "categories.create", "categories.rename", "categories.delete",
            "categories.assign", "hosts.list", "fonts.selection", "cloud.sync", "backups.manage"
        };

        // ConverterWorkspaceWindow.OnMessage.
        private static readonly string[] ConverterActions = { "ready", "read", "status", "clear", "reveal", "convert", "files", "folder", "output" };

        public static IEnumerable<object[]> Pages()
        {
            yield return new object[] { "products.html", new[] { "products.css", "button-feedback.css", "activities.js", "error-runtime.js", "products.js",
                "button-feedback.js", "payment-qr.js", "payments.js", "workspace-lifetime.js" },
                new[] { "__ACTIVITIES_JS__", "__FONTS_WORKSPACE_HTML__", "__FONTS_WORKSPACE_CSS__", "__FONTS_WORKSPACE_JS__", "__PRODUCTS_CSS__",
                "__PRODUCTS_JS__", "__PAYMENTS_JS__", "__APP_LOGO__" }, MainActions };
            yield return new object[] { "fonts.html", new[] { "products.css", "fonts.css", "fonts.js" }, new string[0], FontActions };
            yield return new object[] { "converter.html", new[] { "converter.css", "converter.js" }, new[] { "__CSS__", "__JS__" }, ConverterActions };
        }

        [Theory]
        [MemberData(nameof(Pages))]
        public void PageHoldsItsPlaceholdersAndSendsEveryActionTheWindowHandles(string page, string[] parts, string[] placeholders, string[] actions)
        {
            string template = Text("DalvoLor.web." + page);
            Assert.Empty(placeholders.Where(placeholder => !template.Contains(placeholder)));
            string whole = template + string.Concat(parts.Select(part => Text("DalvoLor.web." + part)));
            // An action is sent as a quoted literal; the release hook the host calls is set on window.
            Assert.Empty(actions.Where(action => !whole.Contains("'" + action + "'") && !whole.Contains("\"" + action + "\"") && !whole.Contains("window." + action + " =")));
        }

        [Fact]
        public void EmbedsTheIconsAndBindingsTheWindowReads()
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            foreach (var name in new[] { "DalvoLor.photo-product-icon.png", "DalvoLor.print-product-icon.png" })
                using (var stream = Resource(name))
                {
                    var head = new byte[8];
                    stream.Read(head, 0, 8);
                    Assert.Equal(png, head);
                }
            var bindings = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Text("DalvoLor.native-workspace-bindings.json"));
            Assert.Equal(64, bindings["manifestSha256"].Length);
            Assert.Equal(64, bindings["bootstrapSha256"].Length);
            // WPF Resource items land in DalvoLor.g.resources under their lowercase pack names.
            var keys = new List<string>();
            using (var reader = new ResourceReader(Resource("DalvoLor.g.resources")))
            {
                IDictionaryEnumerator entry = reader.GetEnumerator();
                while (entry.MoveNext()) keys.Add((string)entry.Key);
            }
            Assert.Empty(new[] { "app.ico", "app-icon.png", "app-logo.png", "app-logo-orange.png" }.Except(keys));
        }
    }
}
