/*
 * Receiver whose completion check runs the base ReadCompletionFlag, replaces its answer with a
 * ValueTables value, and then calls Finish on every check.
 */
using System.Net.Sockets;

internal sealed class BufferedSocketReceiver : SocketReceiver
{
	public BufferedSocketReceiver(Socket socket, int? minimumLength, int? maximumLength, System.TimeSpan? timeout, CacheOwner owner, System.AsyncCallback callback, object state) : base(socket, minimumLength, maximumLength, timeout, owner, callback, state)
	{
	}
	protected override void ReadCompletionFlag(out bool continueReceiving)
	{
		base.ReadCompletionFlag(out continueReceiving);
		continueReceiving = ValueTables.GetIntAt(0) != 0;
		Finish();
	}
}
