/*
 * Runs async operations one at a time across the process: a single-slot semaphore queues callers,
 * and cancellation is checked again once the slot is held.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoLor
{
    internal static class CloudSettingsSyncQueue
    {
        private static readonly SemaphoreSlim gate = new(1, 1);
        internal static async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> operation,
            CancellationToken cancellation)
        {
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try { cancellation.ThrowIfCancellationRequested(); return await operation(cancellation).ConfigureAwait(false); }
            finally { gate.Release(); }
        }
    }
}
