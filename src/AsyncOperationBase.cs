/*
 * Implements the IAsyncResult begin/end pattern. A worker calls Complete once, optionally with an
 * exception; this marks the operation done, signals any waiting handle and invokes the single user
 * callback. The caller then passes the object to EndOperation exactly once. That call blocks until
 * completion, releases the wait handle and rethrows any captured exception. The lazily created
 * ManualResetEvent and the completion flag share one lock, so a handle created while completion is
 * under way still ends up signaled.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

internal abstract class AsyncOperationBase : IAsyncResult, IDisposable
{
    private readonly AsyncCallback _callback;
    /// <summary>
    /// Set by EndOperation; a second End call on the same object throws.
    /// </summary>
    private bool _endCalled;
    private ExceptionDispatchInfo _exceptionInfo;
    /// <summary>
    /// Created only on demand by AsyncWaitHandle and closed by EndOperation or Dispose.
    /// </summary>
    private ManualResetEvent _wh;
    private readonly object _lock;
    private volatile bool _disposed;
    private bool _completedSynchronously;
    private object _asyncState;
    private bool _isCompleted;

    protected AsyncOperationBase(AsyncCallback callback, object state)
    {
        _callback = callback;
        AsyncState = state;
        _lock = new object();
    }

    public object AsyncState
    {
        get { return _asyncState; }
        private set { _asyncState = value; }
    }

    public WaitHandle AsyncWaitHandle
    {
        get
        {
            ManualResetEvent wh = _wh;
            if (wh != null)
            {
                return wh;
            }

            lock (SyncRoot)
            {
                if (_wh == null)
                {
                    // The initial state is taken from IsCompleted under the lock, so a handle
                    // created after completion starts signaled and WaitOne returns at once.
                    _wh = new ManualResetEvent(IsCompleted);
                }
            }

            return _wh;
        }
    }

    public bool CompletedSynchronously
    {
        get { return _completedSynchronously; }
        protected set { _completedSynchronously = value; }
    }

    public bool IsCompleted
    {
        get { return _isCompleted; }
        private set { _isCompleted = value; }
    }

    private object SyncRoot
    {
        get { return _lock; }
    }

    protected virtual void Complete(bool completedSynchronously)
    {
        if (IsCompleted)
        {
            throw new InvalidOperationException("The operation has already completed");
        }

        CompletedSynchronously = completedSynchronously;
        if (completedSynchronously)
        {
            IsCompleted = true;
        }
        else
        {
            // The flag is set and the handle signaled under the same lock that creates the handle,
            // so a waiter gets either a pre-signaled handle or a Set.
            lock (SyncRoot)
            {
                IsCompleted = true;
                if (_wh != null)
                {
                    _wh.Set();
                }
            }
        }

        if (_callback != null)
        {
            // A multicast delegate is rejected because each callback would need to call End, and
            // End may run only once.
            if (_callback.GetInvocationList().Length > 1)
            {
                throw new InvalidOperationException(
                    "Multiple callbacks may not be registered because it is not possible to call EndXxx more than once");
            }

            try
            {
                _callback(this);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLineIf(TraceSettings.LogSwitch.TraceWarning,
                    string.Format("Exception in async callback: {0}", e));
                // The exception is traced and then rethrown to whoever called Complete.
                throw;
            }
        }
    }

    protected virtual void Complete(bool completedSynchronously, Exception exception)
    {
        // Exception is captured to be thrown later in End function.
        _exceptionInfo = ExceptionDispatchInfo.Capture(exception);
        Complete(completedSynchronously);
    }

    protected static T EndOperation<T>(IAsyncResult ar)
        where T : AsyncOperationBase
    {
        if (ar == null)
        {
            throw new ArgumentNullException("ar");
        }

        var result = ar as T;
        if (result == null)
        {
            throw new ArgumentException(string.Format("The IAsyncResult object did not come from the corresponding async method on this type. Type = {0}", ar.GetType().FullName), "ar");
        }

        if (result._endCalled)
        {
            throw new InvalidOperationException("The async operation already ended");
        }

        result._endCalled = true;
        // Blocks the caller until Complete runs on another thread.
        if (!result.IsCompleted)
        {
            result.AsyncWaitHandle.WaitOne();
        }

        if (result._wh != null)
        {
            result._wh.Close();
            result._wh = null;
        }

        if (result._exceptionInfo != null)
        {
            // Rethrows the worker's exception with its original stack trace preserved.
            result._exceptionInfo.Throw();
        }

        return result;
    }

    #region IDispose

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool calledFromUserCode)
    {
        // Finalizer calls pass false, so the wait handle is closed only by an explicit Dispose.
        if (!_disposed && calledFromUserCode)
        {
            if (_wh != null)
            {
                _wh.Close();
                _wh = null;
            }

            _disposed = true;
        }
    }

    ~AsyncOperationBase()
    {
        Dispose(false);
    }

    #endregion IDispose
}
