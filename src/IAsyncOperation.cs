/// <summary>
/// An operation whose typed result is set before it completes.
/// </summary>
internal interface IAsyncOperation<out T>
{
    T Result { get; }
}
