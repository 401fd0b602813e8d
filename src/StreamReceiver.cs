/*
 * Receiver that reads through a Stream instead of the socket, keeping the base sizing, timeout
 * registration, accumulation and stop logic. The socket is still passed to the base constructor,
 * which rejects null.
 */
using System;
using System.Net.Sockets;
using System.IO;

internal class StreamReceiver : SocketReceiver
{
	private readonly Stream stream;
	public StreamReceiver(Socket socket, Stream stream, int? minimumLength, int? maximumLength, TimeSpan? timeout, CacheOwner owner, AsyncCallback callback, object state) : base(socket, minimumLength, maximumLength, timeout, null, null, owner, callback, state)
	{
		if (stream == null)
		{
			throw new ArgumentNullException(ResourceStringLoader.GetString(33657));
		}
		this.stream = stream;
	}
	/// <summary>
	/// Synchronous completions are processed here; OnReadCompleted handles asynchronous ones and
	/// skips the synchronous ones.
	/// </summary>
	protected override void StartReceive(int count)
	{
		IAsyncResult asyncResult = stream.BeginRead(buffer, ValueTables.GetIntAt(0), count, ReadCallback, this);
		if (asyncResult.CompletedSynchronously)
		{
			this.ExecuteStep(asyncResult, new SocketReceiver.ResultHandler<IAsyncResult>(EndRead));
			return;
		}
	}
	private int EndRead(IAsyncResult asyncResult)
	{
		// An asynchronous read clears propagateErrors, so later failures go to Complete.
		propagateErrors &= asyncResult.CompletedSynchronously;
		return stream.EndRead(asyncResult);
	}
	private static readonly AsyncCallback ReadCallback = new AsyncCallback(OnReadCompleted);
	private static void OnReadCompleted(IAsyncResult asyncResult)
	{
		if (asyncResult.CompletedSynchronously)
		{
			return;
		}
		StreamReceiver receiver = (StreamReceiver)asyncResult.AsyncState;
		receiver.ExecuteStep(asyncResult, new SocketReceiver.ResultHandler<IAsyncResult>(receiver.EndRead));
	}
}
