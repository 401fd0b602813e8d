/*
 * Sends a whole byte array over a socket asynchronously, issuing further sends until every byte is
 * accepted. StartSend registers the socket with ExpiringCache and sends the unsent remainder.
 * ContinueSend, reached directly on synchronous completion or through OnSendCompleted, removes the
 * registration, adds the sent count and either completes or calls StartSend again.
 */
using System.Net.Sockets;
using System;

internal class TcpSendOperation : AsyncOperationBase
{
	private readonly Socket socket;
	private readonly byte[] data;
	private readonly TimeSpan timeout;
	private readonly CacheKey cacheKey;
	private volatile bool completedSynchronously;
	private int bytesSent;
	public TcpSendOperation(Socket socket, byte[] data, TimeSpan timeout, CacheOwner owner, System.AsyncCallback callback, object state) : base(callback, state)
	{
		this.socket = socket;
		this.data = data;
		this.timeout = timeout;
		completedSynchronously = ValueTables.GetIntAt(5) != 0;
		cacheKey = new CacheKey(owner);
	}
	public void StartSend()
	{
		try
		{
			// A partial send resumes where it stopped: a 10-byte array that sent 6 bytes next
			// sends 4 from offset 6.
			int offset = System.Threading.Thread.VolatileRead(ref bytesSent);
			int size = data.Length - offset;
			ExpiringCache.Add(socket, timeout, cacheKey);
			IAsyncResult asyncResult = socket.BeginSend(data, offset, size, SocketFlags.None, SendCallback, this);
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
		// StartSend already passed synchronous completions to ContinueSend.
		if (asyncResult.CompletedSynchronously)
		{
			return;
		}
		TcpSendOperation operation = (TcpSendOperation)asyncResult.AsyncState;
		operation.ContinueSend(asyncResult);
	}
	private void ContinueSend(System.IAsyncResult asyncResult)
	{
		try
		{
			completedSynchronously &= asyncResult.CompletedSynchronously;
			ExpiringCache.Remove(cacheKey);
			int sent = socket.EndSend(asyncResult);
			// Interlocked add keeps the total consistent with the VolatileRead in StartSend.
			int total = System.Threading.Interlocked.Add(ref bytesSent, sent);
			if (total >= data.Length)
			{
				Complete(completedSynchronously);
			}
			else
			{
				this.StartSend();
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
		AsyncOperationBase.EndOperation<TcpSendOperation>(asyncResult);
	}
	private static readonly System.AsyncCallback SendCallback = new System.AsyncCallback(OnSendCompleted);
}
