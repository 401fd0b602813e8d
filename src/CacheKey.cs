/// <summary>
/// Key for cache entries, matched by reference and optionally tied to an owner.
/// </summary>
internal class CacheKey
{
    private CacheOwner _owner;

    public CacheOwner Owner
    {
        get { return _owner; }
        private set { _owner = value; }
    }

    public CacheKey(CacheOwner owner = null)
    {
        Owner = owner;
    }
}
