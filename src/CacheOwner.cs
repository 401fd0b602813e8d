/// <summary>
/// Marks an operation that owns ExpiringCache entries, so they can be found and expired together.
/// </summary>
internal interface CacheOwner
{
}
