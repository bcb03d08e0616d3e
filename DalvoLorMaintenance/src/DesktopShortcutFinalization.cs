/*
 * Chooses the executable a desktop shortcut should target for a product state, returning an empty
 * string when there is none to offer.
 */
using System;

namespace DalvoLor.Maintenance
{
    internal static class DesktopShortcutFinalization
    {
        internal static string ResolveEntry(PlatformProductState state)
        {
            // A platform-plugin installation (kind compared case-insensitively) gets no shortcut
            // target unless it also qualifies as a process plugin.
            if (string.Equals(
                    state.InstallationKind,
                    "platform-plugin",
                    StringComparison.OrdinalIgnoreCase) &&
                !ProcessPluginContract.IsProcessPlugin(state))
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(state.EntryRelativePath)
                ? string.Empty
                : ProductTransactionEngine.ResolveExecutable(state);
        }
    }
}
