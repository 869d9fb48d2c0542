/*
 * Serializes work per order GUID by keeping, under GlobalLock, a dictionary of refcounted entries
 * that each hold a one-slot SemaphoreSlim. LockAsync registers the caller, waits on the semaphore
 * and returns a handle whose Dispose releases it and drops the reference; the entry is removed
 * once nobody holds or awaits it. The lock is not reentrant, so locking the same GUID twice before
 * disposing waits until the timeout.
 */
namespace MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;

/// <summary>
/// Global order-scoped semaphore keyed by OrderGuid.
/// Prevents concurrent processing of the same order.
/// </summary>
public static class NexiXPayOrderLock
{
    private static readonly object GlobalLock = new();
    private static readonly Dictionary<Guid, LockEntry> Locks = new();

    private sealed class LockEntry
    {
        /// <summary>
        /// Counts holders plus waiters, so an entry is never removed while someone still awaits its
        /// semaphore; removing it earlier would let a later caller create a second semaphore for
        /// the same GUID.
        /// </summary>
        public int RefCount;
        public readonly SemaphoreSlim Semaphore = new(1, 1);
    }

    /// <summary>
    /// Wait-and-acquire the order lock asynchronously; throws <see cref="TimeoutException"/> when the wait times out.
    /// Purges the dictionary entry once the last holder disposes (refcount == 0).
    /// </summary>
    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30_000)
    {
        LockEntry entry;

        lock (GlobalLock)
        {
            if (!Locks.TryGetValue(orderGuid, out entry))
            {
                entry = new LockEntry();
                Locks[orderGuid] = entry;
            }

            entry.RefCount++;
        }

        bool acquired;

        try
        {
            // A timeoutMs of -1 waits without limit; below -1, WaitAsync throws and the catch
            // undoes the reference taken above.
            acquired = await entry.Semaphore.WaitAsync(timeoutMs);
        }
        catch
        {
            ReleaseRef(orderGuid, entry);
            throw;
        }

        if (!acquired)
        {
            ReleaseRef(orderGuid, entry);
            throw new TimeoutException($"The lock of order {orderGuid} was not acquired within {timeoutMs} ms.");
        }

        return new LockHandle(orderGuid, entry, acquired);
    }

    private static void ReleaseRef(Guid orderGuid, LockEntry entry)
    {
        lock (GlobalLock)
        {
            entry.RefCount--;

            if (entry.RefCount == 0)
                Locks.Remove(orderGuid);
        }
    }

    private sealed class LockHandle : IDisposable
    {
        private readonly Guid _orderGuid;
        private readonly LockEntry _entry;
        private readonly bool _acquired;
        private bool _disposed;

        public LockHandle(Guid orderGuid, LockEntry entry, bool acquired)
        {
            _orderGuid = orderGuid;
            _entry = entry;
            _acquired = acquired;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set before releasing, so a second Dispose call cannot release the semaphore or
            // decrement the count twice.
            _disposed = true;

            if (_acquired)
                _entry.Semaphore.Release();

            ReleaseRef(_orderGuid, _entry);
        }
    }
}
