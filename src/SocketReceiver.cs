/*
 * Reads bytes asynchronously into a growing list, one read at a time, as the result of an
 * AsyncOperation. Drain picks a read size, registers the socket with ExpiringCache under cacheKey
 * and calls StartReceive. A finished read, handled inside StartReceive when synchronous or through
 * OnReceiveCompleted otherwise, goes to ExecuteStep. ExecuteStep removes the registration, ends
 * the read through a ResultHandler, appends the bytes and then calls either Drain or Finish. Drain
 * and ExecuteStep both lock syncRoot; Monitor locks are reentrant, so the synchronous path that
 * nests each inside the other does not block itself. Subclasses change the source by overriding
 * StartReceive and the stopping rule through ReadCompletionFlag.
 */
using System.Net.Sockets;
using System;

internal partial class SocketReceiver : AsyncOperation<System.Collections.Generic.IEnumerable<byte>>
{
	private readonly Socket socket;
	private readonly int? minimumLength;
	private readonly int? maximumLength;
	private readonly TimeSpan? timeout;
	private readonly int bufferSize;
	private readonly System.Collections.Generic.List<System.Collections.Generic.List<byte>> expectedSequences;
	private readonly CacheKey cacheKey;
	/// <summary>
	/// Running byte total over all steps; Drain subtracts it from maximumLength to size the next
	/// read.
	/// </summary>
	private volatile int totalReceived;
	/// <summary>
	/// Decides whether a failure is rethrown or passed to Complete; each end call ANDs it with
	/// CompletedSynchronously.
	/// </summary>
	protected volatile bool propagateErrors;
	/// <summary>
	/// Refilled by each read and copied out in ExecuteStep before the next read starts.
	/// </summary>
	protected readonly byte[] buffer;
	private readonly System.Collections.Generic.List<byte> receivedData;
	private volatile object syncRoot;
	public SocketReceiver(Socket socket, int length, TimeSpan? timeout, CacheOwner owner, System.AsyncCallback callback, object state) : this(socket, length, length, timeout, null, null, owner, callback, state)
	{
	}
	public SocketReceiver(Socket socket, int? minimumLength, int? maximumLength, TimeSpan? timeout, CacheOwner owner, System.AsyncCallback callback, object state) : this(socket, minimumLength, maximumLength, timeout, null, null, owner, callback, state)
	{
	}
	/// <summary>
	/// A null socket, minimumLength above maximumLength, a bufferSize below the ValueTables limit,
	/// or a null, empty or too long sequence all throw.
	/// </summary>
	public SocketReceiver(Socket socket, int? minimumLength, int? maximumLength, TimeSpan? timeout, int? bufferSize, System.Collections.Generic.IEnumerable<byte[]> sequences, CacheOwner owner, System.AsyncCallback callback, object state) : base(callback, state)
	{
		if (socket == null)
		{
			throw new ArgumentNullException(ResourceStringLoader.GetString(35075));
		}
		if (minimumLength.HasValue && maximumLength.HasValue && minimumLength.Value > maximumLength.Value)
		{
			throw new ArgumentOutOfRangeException();
		}
		this.socket = socket;
		this.minimumLength = minimumLength;
		this.maximumLength = maximumLength;
		this.timeout = timeout;
		if (bufferSize.HasValue && bufferSize.Value < ValueTables.GetIntAt(5))
		{
			throw new ArgumentOutOfRangeException(ResourceStringLoader.GetString(33191));
		}
		this.bufferSize = bufferSize.HasValue ? bufferSize.Value : ValueTables.GetIntAt(14);
		expectedSequences = new System.Collections.Generic.List<System.Collections.Generic.List<byte>>();
		if (sequences != null)
		{
			foreach (byte[] sequence in sequences)
			{
				if (sequence == null)
				{
					throw new System.ArgumentNullException(ResourceStringLoader.GetString(33104));
				}
				if (sequence.Length == 0)
				{
					throw new System.ArgumentNullException(ResourceStringLoader.GetString(33129));
				}
				// A sequence longer than either bound cannot fit; minimumLength 4 with a 6-byte
				// sequence throws, with 4 and 6 in the message.
				if (this.minimumLength.HasValue && this.minimumLength.Value < sequence.Length)
				{
					throw new System.ArgumentOutOfRangeException(string.Format(ResourceStringLoader.GetString(33031), this.minimumLength.Value, sequence.Length));
				}
				if (this.maximumLength.HasValue && this.maximumLength.Value < sequence.Length)
				{
					throw new System.ArgumentOutOfRangeException(string.Format(ResourceStringLoader.GetString(32996), this.maximumLength.Value, sequence.Length));
				}
				expectedSequences.Add(new System.Collections.Generic.List<byte>(sequence));
			}
		}
		cacheKey = new CacheKey(owner);
		buffer = new byte[this.bufferSize];
		int capacity;
		// Pre-sizes receivedData to maximumLength, else minimumLength, else a ValueTables value.
		if (maximumLength.HasValue)
		{
			capacity = maximumLength.Value;
		}
		else
		{
			capacity = minimumLength.HasValue ? minimumLength.Value : ValueTables.GetIntAt(0);
		}
		receivedData = new System.Collections.Generic.List<byte>(capacity);
		syncRoot = new object();
		propagateErrors = ValueTables.GetIntAt(5) != 0;
	}
	public void Drain()
	{
		object lockObject = null;
		bool lockTaken = ValueTables.GetIntAt(0) != 0;
		try
		{
			System.Threading.Monitor.Enter(lockObject = syncRoot, ref lockTaken);
			try
			{
				int count = bufferSize;
				int? maximum = maximumLength;
				if (maximum.HasValue)
				{
					// With maximumLength 1000, 900 bytes received and bufferSize 4096, count is
					// 100.
					count = System.Math.Min(maximum.Value - totalReceived, bufferSize);
				}
				// Registration happens first, so it is in place even when ExecuteStep runs and
				// removes it inside StartReceive.
				ExpiringCache.Add(socket, timeout, cacheKey);
				StartReceive(count);
			}
			catch (System.Exception exception)
			{
				// No receive is pending after an error, so its timeout registration is removed.
				// Errors are thrown while still on the caller's synchronous path, otherwise handed
				// to Complete.
				ExpiringCache.Remove(cacheKey);
				if (propagateErrors)
				{
					throw;
				}
				Complete(propagateErrors, exception);
			}
		}
		finally
		{
			if (lockTaken)
			{
				System.Threading.Monitor.Exit(lockObject);
			}
		}
	}
	/// <summary>
	/// The generic result type lets each StartReceive override pass its own end call as handler.
	/// </summary>
	protected void ExecuteStep<T>(T result, ResultHandler<T> handler)
	{
		int count; int index; bool continueReceiving;
		object lockObject = null; bool lockTaken = ValueTables.GetIntAt(0) != 0;
		try
		{
			System.Threading.Monitor.Enter(lockObject = syncRoot, ref lockTaken);
			try
			{
				ExpiringCache.Remove(cacheKey);
				count = handler(result);
				ObjectDisposer.DisposeIfDisposable(result);
				// Socket.EndReceive and Stream.EndRead return 0 at end of stream, which ends the
				// operation with the bytes collected so far.
				if (count == 0)
				{
					Finish();
				}
				else
				{
					for (index = ValueTables.GetIntAt(0); index < count; index += ValueTables.GetIntAt(5))
					{
						receivedData.Add(buffer[index]);
					}
					totalReceived += count;
					// Runs after totalReceived is updated, so an override sees the new total.
					ReadCompletionFlag(out continueReceiving);
					if (continueReceiving)
					{
						this.Drain();
					}
					else
					{
						Finish();
					}
				}
			}
			catch (System.Exception exception)
			{
				if (propagateErrors)
				{
					throw;
				}
				Complete(propagateErrors, exception);
			}
		}
		finally
		{
			if (lockTaken)
			{
				System.Threading.Monitor.Exit(lockObject);
			}
		}
	}
	protected virtual void StartReceive(int count)
	{
		IAsyncResult asyncResult = socket.BeginReceive(buffer, ValueTables.GetIntAt(0), count, SocketFlags.None, ReceiveCallback, this);
		if (asyncResult.CompletedSynchronously)
		{
			this.ExecuteStep(asyncResult, new ResultHandler<IAsyncResult>(EndReceive));
		}
	}
	private static readonly System.AsyncCallback ReceiveCallback = new System.AsyncCallback(OnReceiveCompleted);
	/// <summary>
	/// StartReceive already handed synchronous completions to ExecuteStep; handling them here too
	/// would process the same read twice.
	/// </summary>
	private static void OnReceiveCompleted(System.IAsyncResult asyncResult)
	{
		if (asyncResult.CompletedSynchronously)
		{
			return;
		}
		SocketReceiver receiver = (SocketReceiver)asyncResult.AsyncState;
		receiver.ExecuteStep(asyncResult, new ResultHandler<IAsyncResult>(receiver.EndReceive));
	}
	private int EndReceive(System.IAsyncResult asyncResult)
	{
		try
		{
			// After an asynchronous read, ExecuteStep passes later failures to Complete instead of
			// throwing them on the callback thread.
			propagateErrors &= asyncResult.CompletedSynchronously;
			return socket.EndReceive(asyncResult);
		}
		finally
		{
			ObjectDisposer.DisposeIfDisposable(asyncResult);
		}
	}
	protected delegate int ResultHandler<T>(T result);
}
