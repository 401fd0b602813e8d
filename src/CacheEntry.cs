/*
 * Holds one cached disposable with its creation time and optional timeout, and reports whether
 * that timeout has run out.
 */
using System;

internal class CacheEntry
{
    private IDisposable _resource;
    private DateTime _created;
    private TimeSpan? _timeout;
    private CacheKey _key;
    /// <summary>
    /// Set by the cache tick after it disposes Resource, so the resource is disposed at most once.
    /// </summary>
    private bool _resourceDisposed;

    public IDisposable Resource
    {
        get { return _resource; }
        set { _resource = value; }
    }

    public DateTime Created
    {
        get { return _created; }
        private set { _created = value; }
    }

    public TimeSpan? Timeout
    {
        get { return _timeout; }
        private set { _timeout = value; }
    }

    public CacheKey Key
    {
        get { return _key; }
        private set { _key = value; }
    }

    public bool ResourceDisposed
    {
        get { return _resourceDisposed; }
        set { _resourceDisposed = value; }
    }

    public bool IsExpired
    {
        get
        {
            if (!Timeout.HasValue)
            {
                return false;
            }

            // For example, an entry created at t with a 5 s timeout is expired once DateTime.Now
            // reaches t + 5 s; a null timeout never expires.
            return Created.Add(Timeout.Value) <= DateTime.Now;
        }
    }

    public CacheEntry(IDisposable resource, TimeSpan? timeout, CacheKey key)
    {
        Resource = resource;
        Created = DateTime.Now;
        Timeout = timeout;
        Key = key;
        ResourceDisposed = false;
    }

    public void ResetTimeout()
    {
        // A zero timeout makes IsExpired true from now on.
        Timeout = TimeSpan.Zero;
    }
}
