/*
 * Adds a typed result to the async operation base; the result is stored on completion and returned
 * once the End call finishes.
 */
using System;

internal abstract class AsyncOperation<T> : AsyncOperationBase, IAsyncOperation<T>, IAsyncResult
{
    private T _data;

    protected AsyncOperation(AsyncCallback callback, object state)
        : base(callback, state)
    {
    }

    public T Result
    {
        get { return _data; }
    }

    protected virtual void Complete(T data, bool completedSynchronously)
    {
        // Stored before base completion so the callback and End already see the data.
        _data = data;
        Complete(completedSynchronously);
    }

    public static T EndResult(IAsyncResult ar)
    {
        var result = EndOperation<AsyncOperation<T>>(ar);
        return result.Result;
    }
}
