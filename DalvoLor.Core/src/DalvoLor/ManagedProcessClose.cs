/*
 * Asks another process to exit by setting a named event keyed to its process id, and falls back to
 * closing its main window when no such event exists.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace DalvoLor
{
    public static class ManagedProcessClose
    {
        public static void Request(Process process)
        {
            Request(process, true);
        }

        internal static void Request(Process process, bool allowWindowClose)
        {
            try
            {
                using (EventWaitHandle request = EventWaitHandle.OpenExisting(
                    "Local\\DalvoLor.ManagedExit." + process.Id.ToString()))
                {
                    request.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // No event under that name means the process is not listening for managed exit;
                // the internal overload lets callers skip this fallback.
                if (allowWindowClose)
                    process.CloseMainWindow();
            }
            catch (UnauthorizedAccessException)
            {
                // A child running with different privileges cannot be managed.
            }
        }
    }
}
