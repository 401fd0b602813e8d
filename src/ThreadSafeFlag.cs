/// <summary>
/// Lock-guarded boolean that can only go from true to false, because And combines the current value
/// with each argument.
/// </summary>
internal class ThreadSafeFlag
{
    private readonly object _lock = new object();
    private volatile bool _flag;

    public bool IsSet
    {
        get
        {
            lock (_lock)
            {
                return _flag;
            }
        }
    }

    public ThreadSafeFlag(bool initial)
    {
        _flag = initial;
    }

    public void And(bool value)
    {
        lock (_lock)
        {
            _flag = _flag && value;
        }
    }
}
