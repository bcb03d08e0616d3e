using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DalvoLor
{
    /// <summary>
    /// The program window a font command is meant for, as captured when the command arrived.
    /// </summary>
    internal sealed class FontTargetSnapshot
    {
        internal string Kind { get; }
        internal uint ProcessId { get; }

        internal FontTargetSnapshot(string kind, uint processId)
        {
            Kind = kind;
            ProcessId = processId;
        }
    }

    /// <summary>
    /// Remembers the last foreground window of a program that fonts are applied to, so a click in
    /// the font window, which takes the foreground itself, still reaches the program the user came
    /// from. Created and disposed on a UI thread: the out-of-context foreground hook is delivered
    /// through that thread's message loop.
    /// </summary>
    internal sealed class FontTargetTracker : IDisposable
    {
        private const uint EventSystemForeground = 0x0003;
        private const uint WinEventOutOfContext = 0x0000;

        /// <summary>
        /// Process names (without ".exe") of the programs the font core can apply fonts to.
        /// </summary>
        private static readonly Dictionary<string, string> Kinds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["CorelDRW"] = "coreldraw" };

        private delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr window, int objectId,
            int childId, uint thread, uint time);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module,
            WinEventProc callback, uint processId, uint threadId, uint flags);

        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hook);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

        private readonly object gate = new object();
        // The delegate is kept in a field so the collector cannot free it while the hook is set.
        private readonly WinEventProc callback;
        private IntPtr hook;
        private IntPtr window;
        private FontTargetSnapshot last;

        internal FontTargetTracker()
        {
            callback = (_, __, foreground, objectId, ___, ____, _____) => { if (objectId == 0) Track(foreground); };
            hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, IntPtr.Zero, callback, 0, 0, WinEventOutOfContext);
            // The window in front when the font window is being created (for example the program in
            // which the hotkey was pressed) is the first candidate.
            Track(GetForegroundWindow());
        }

        /// <summary>
        /// The last target program window, or null when there was none or it has since closed.
        /// </summary>
        internal FontTargetSnapshot Capture()
        {
            lock (gate)
            {
                return last != null && IsWindow(window) && GetWindowThreadProcessId(window, out uint process) != 0
                    && process == last.ProcessId ? last : null;
            }
        }

        /// <summary>
        /// Maps the captured target to the font core's host id: the entry of the hosts.list result
        /// ({hosts:[{id, kind, processId}]}) that runs in the target's process.
        /// </summary>
        internal static string ResolveHostId(FontTargetSnapshot target, object hostsResult)
        {
            if (target != null && hostsResult is Dictionary<string, object> result
                && result.TryGetValue("hosts", out object hosts) && hosts is IEnumerable list && !(hosts is string))
            {
                foreach (object item in list)
                {
                    if (item is Dictionary<string, object> host
                        && host.TryGetValue("processId", out object process) && (process is int || process is long)
                        && Convert.ToInt64(process) == target.ProcessId
                        && host.TryGetValue("id", out object id) && id is string hostId && hostId.Length != 0)
                        return hostId;
                }
            }
            throw new FontCoreException("TARGET_NOT_FOUND", "请先在需要切字的软件里选中文字，再点这里的字体。");
        }

        private void Track(IntPtr foreground)
        {
            if (foreground == IntPtr.Zero || GetWindowThreadProcessId(foreground, out uint process) == 0) return;
            string kind;
            try
            {
                using (Process owner = Process.GetProcessById((int)process))
                    if (!Kinds.TryGetValue(owner.ProcessName, out kind)) return;
            }
            catch (ArgumentException) { return; }
            catch (InvalidOperationException) { return; }
            lock (gate)
            {
                window = foreground;
                last = new FontTargetSnapshot(kind, process);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (hook != IntPtr.Zero) UnhookWinEvent(hook);
                hook = IntPtr.Zero;
                last = null;
            }
        }
    }
}
