/*
 * Carries the data directory, Windows user SID and session id that font maintenance checks
 * against, plus an optional caller check and host executable path; Current builds one from the
 * signed-in user and the running process.
 */
using System;
using System.IO;

namespace DalvoLor
{
    public sealed class FontMaintenanceContext
    {
        public string DataRoot { get; }
        public string UserSid { get; }
        public int SessionId { get; }
        internal Action ValidateCaller { get; }
        internal string PlatformExecutable { get; }

        internal FontMaintenanceContext(
            string root,
            string sid,
            int session,
            Action validate = null,
            string platformExecutable = "")
        {
            // The root is stored as a full path, so later prefix and equality checks always
            // compare absolute paths.
            DataRoot = Path.GetFullPath(root);
            UserSid = sid;
            SessionId = session;
            // A null check becomes a no-op, so callers can invoke ValidateCaller without testing
            // for null.
            ValidateCaller = validate ?? (() => { });
            PlatformExecutable = platformExecutable;
        }

        internal static FontMaintenanceContext Current()
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                var root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "com.dalvolor.font-manager.local");
                // A user without a SID stops here with an IOException rather than producing a
                // context with an empty SID.
                var sid = identity.User?.Value ?? throw new IOException("无法核对字体数据用户。");
                return new FontMaintenanceContext(root, sid, process.SessionId);
            }
        }
    }
}
