/*
 * Two exception types derived from ApplicationException that carry only a message.
 */
using System;

internal sealed class SocketOperationException : System.ApplicationException
{
	public SocketOperationException(string message) : base(message)
	{
	}
}
internal sealed class ConnectionException : System.ApplicationException
{
	public ConnectionException(string message) : base(message)
	{
	}
}
