/*
 * Keeps IDisposable resources under CacheKey entries and disposes each after its timeout, using a
 * once-per-second timer that runs only while entries exist. Add inserts or replaces an entry and
 * starts the timer. Each tick disposes expired resources but leaves their entries in place. Remove
 * deletes an entry and stops the timer when none remain. All dictionary access, including the
 * timer callback, goes through one static lock.
 */
using System;
using System.Collections.Generic;
using System.Timers;

internal static class ExpiringCache
{
    private static readonly object _lock = new object();
    private static readonly Timer _timer;
    private static readonly Dictionary<CacheKey, CacheEntry> _entries = new Dictionary<CacheKey, CacheEntry>();

    static ExpiringCache()
    {
        // The interval is in milliseconds; the timer stays disabled until Add enables it.
        _timer = new Timer(1000);
        _timer.Elapsed += OnTimerElapsed;
    }

    /// <param name="disposable">可被<see cref="ExpiringCache"/>管理周期的对象。</param>
    /// <param name="timeout">超出指定的时间范围，<see cref="ExpiringCache"/>将调用<see cref="IDisposable"/>的<see cref="IDisposable.Dispose"/>。</param>
    /// <param name="controller">对象的生命周期的控制器。</param>
    /// <exception cref="System.ArgumentNullException"></exception>
    public static void Add(IDisposable disposable, TimeSpan? timeout, CacheKey controller)
    {
        if (disposable == null)
        {
            throw new ArgumentNullException(nameof(disposable));
        }

        if (controller == null)
        {
            throw new ArgumentNullException(nameof(controller));
        }

        lock (_lock)
        {
            // Assigning through the indexer replaces any existing entry for the same key without
            // disposing its resource.
            _entries[controller] = new CacheEntry(disposable, timeout, controller);
            if (_entries.Count > 0)
            {
                _timer.Enabled = true;
            }
        }
    }

    public static int Remove(CacheKey controller)
    {
        lock (_lock)
        {
            CacheEntry entry;
            int result = 0;
            if (_entries.TryGetValue(controller, out entry))
            {
                // Returns 0 when the key is absent, 2 when the entry had expired, otherwise 1; the
                // resource itself is not disposed here.
                result = entry.IsExpired ? 2 : 1;
                _entries.Remove(controller);
            }

            if (_entries.Count == 0)
            {
                _timer.Enabled = false;
            }

            return result;
        }
    }

    public static void Refresh(CacheKey controller)
    {
        if (controller == null)
        {
            throw new ArgumentNullException(nameof(controller));
        }

        lock (_lock)
        {
            CacheEntry entry;
            if (_entries.TryGetValue(controller, out entry))
            {
                // Sets the timeout to zero, so the entry counts as expired and is disposed on the
                // next tick.
                entry.ResetTimeout();
            }
        }
    }

    /// <summary>
    /// Sets each entry of the owner to a zero timeout, so the next tick disposes it; the entries
    /// stay until Remove.
    /// </summary>
    public static void ExpireForOwner(CacheOwner owner)
    {
        if (owner == null)
        {
            throw new ArgumentNullException(nameof(owner));
        }

        lock (_lock)
        {
            foreach (KeyValuePair<CacheKey, CacheEntry> pair in _entries)
            {
                if (ReferenceEquals(pair.Value.Key.Owner, owner))
                {
                    pair.Value.ResetTimeout();
                }
            }
        }
    }

    internal static void OnTimerElapsed(object sender, ElapsedEventArgs e)
    {
        lock (_lock)
        {
            foreach (CacheEntry entry in _entries.Values)
            {
                // Entries without a timeout never expire. ResourceDisposed stops a resource from
                // being disposed twice, since expired entries stay until Remove.
                if (!entry.IsExpired || entry.ResourceDisposed)
                {
                    continue;
                }

                entry.ResourceDisposed = true;
                try
                {
                    entry.Resource.Dispose();
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Exceptions from Dispose are ignored, and the reference is dropped either
                    // way.
                    entry.Resource = null;
                }
            }
        }
    }
}
