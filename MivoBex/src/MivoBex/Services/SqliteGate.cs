/*
 * Serialises writes through one process-wide SemaphoreSlim with a count of one, so only one
 * delegate passed to any of these methods runs at a time, sync or async. Each method releases in
 * finally, so an exception in the delegate still frees the gate. The gate is not re-entrant:
 * calling Write from inside a Write delegate blocks forever.
 */
using MivoBex.Classes;

namespace MivoBex.Services
{
    public static class SqliteGate
    {
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        public static void Write(Action action)
        {
            // A null action returns without taking the gate.
            if (action == null)
                return;
            Gate.Wait();
            try
            {
                action();
            }
            finally
            {
                Gate.Release();
            }
        }

        public static T Write<T>(Func<T> func)
        {
            Gate.Wait();
            try
            {
                return func();
            }
            finally
            {
                Gate.Release();
            }
        }

        public static async Task WriteAsync(Func<Task> action, CancellationToken ct = default)
        {
            // Cancellation applies only to the wait; once the gate is acquired, the action runs to
            // completion. ConfigureAwait(false) keeps the continuation off the caller's context.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await action().ConfigureAwait(false);
            }
            finally
            {
                Gate.Release();
            }
        }

        public static async Task<T> WriteAsync<T>(Func<Task<T>> func, CancellationToken ct = default)
        {
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await func().ConfigureAwait(false);
            }
            finally
            {
                Gate.Release();
            }
        }

        public static bool TryWrite(Action action, int timeoutMs = 3000)
        {
            // Returns false without running the action if the gate is not free within timeoutMs,
            // which defaults to 3 seconds. Exceptions from the action still propagate.
            if (!Gate.Wait(timeoutMs))
                return false;
            try
            {
                action();
                return true;
            }
            finally
            {
                Gate.Release();
            }
        }
    }
}
