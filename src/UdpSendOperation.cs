/*
 * Sends a whole byte array as datagrams to remoteEndPoint asynchronously, issuing further sends
 * until the count of accepted bytes reaches the array length. StartSend registers the socket with
 * ExpiringCache and calls BeginSendTo for the unsent remainder. ContinueSend, reached directly on
 * synchronous completion or through OnSendCompleted, removes the registration, adds the sent count
 * and either sends again or completes.
 */
using System.Net.Sockets;
using System;

internal class UdpSendOperation : AsyncOperationBase
{
	private readonly Socket socket;
	private readonly byte[] data;
	private readonly System.Net.EndPoint remoteEndPoint;
	private readonly TimeSpan timeout;
	private readonly CacheKey cacheKey;
	private volatile bool completedSynchronously;
	private volatile int bytesSent;
	public UdpSendOperation(Socket socket, byte[] data, System.Net.EndPoint remoteEndPoint, TimeSpan timeout, CacheOwner owner, System.AsyncCallback callback, object state) : base(callback, state)
	{
		this.socket = socket;
		this.data = data;
		this.remoteEndPoint = remoteEndPoint;
		this.timeout = timeout;
		completedSynchronously = ValueTables.GetIntAt(5) != 0;
		cacheKey = new CacheKey(owner);
	}
	public void StartSend()
	{
		try
		{
			// The running total is the offset: a 10-byte array that sent 6 bytes next sends 4 from
			// offset 6.
			int offset = System.Threading.Thread.VolatileRead(ref bytesSent);
			int size = data.Length - offset;
			ExpiringCache.Add(socket, timeout, cacheKey);
			IAsyncResult asyncResult = socket.BeginSendTo(data, offset, size, SocketFlags.None, remoteEndPoint, SendCallback, this);
			if (asyncResult.CompletedSynchronously)
			{
				ContinueSend(asyncResult);
			}
		}
		catch (System.Exception exception)
		{
			// Rethrown only while completedSynchronously holds; after any asynchronous send it
			// stays false and failures go to Complete.
			if (completedSynchronously)
			{
				throw;
			}
			Complete(completedSynchronously, exception);
		}
	}
	private static void OnSendCompleted(System.IAsyncResult asyncResult)
	{
		// StartSend already passed synchronous completions to ContinueSend, so running them here
		// would count their bytes twice.
		if (asyncResult.CompletedSynchronously)
		{
			return;
		}
		UdpSendOperation operation = (UdpSendOperation)asyncResult.AsyncState;
		operation.ContinueSend(asyncResult);
	}
	private void ContinueSend(System.IAsyncResult asyncResult)
	{
		try
		{
			completedSynchronously &= asyncResult.CompletedSynchronously;
			ExpiringCache.Remove(cacheKey);
			int sent = socket.EndSendTo(asyncResult);
			int total = System.Threading.Interlocked.Add(ref bytesSent, sent);
			// A total below the array length starts another send of the rest; reaching it
			// completes the operation.
			if (total < data.Length)
			{
				this.StartSend();
			}
			else
			{
				Complete(completedSynchronously);
			}
		}
		catch (System.Exception exception)
		{
			if (completedSynchronously)
			{
				throw;
			}
			Complete(completedSynchronously, exception);
		}
	}
	public static void CompleteSendOperation(System.IAsyncResult asyncResult)
	{
		AsyncOperationBase.EndOperation<UdpSendOperation>(asyncResult);
	}
	private static readonly System.AsyncCallback SendCallback = new System.AsyncCallback(OnSendCompleted);
}
