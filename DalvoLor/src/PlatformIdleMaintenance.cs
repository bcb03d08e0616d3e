using System;
using System.Runtime.InteropServices;

namespace DalvoLor
{
    /// <summary>
    /// When background upkeep (desktop entries, cache cleanup) may run: not in the first minutes
    /// after start, and only while nobody uses keyboard or mouse.
    /// </summary>
    internal static class PlatformIdleMaintenance
    {
        private static readonly TimeSpan StartupGrace = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(2);

        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        public static bool HasStartupGraceElapsed(TimeSpan sinceStart)
        {
            return sinceStart >= StartupGrace;
        }

        public static bool IsUserIdle()
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            // Both tick counts wrap after 49.7 days; the unsigned difference stays right across a
            // wrap.
            return GetLastInputInfo(ref info)
                && unchecked((uint)Environment.TickCount - info.Time) >= IdleAfter.TotalMilliseconds;
        }
    }
}
