/*
 * StartHandshake starts a Socks5HandshakeOperation and returns it as the IAsyncResult;
 * EndHandshake passes that result to AsyncOperation<EndPoint>.EndResult to get the end point that
 * was read.
 */
using System;
using System.Net.Sockets;

using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

/// <summary>Reads the end point contained in a SOCKS5 reply.</summary>
internal static class Socks5Handshake
{
	internal static IAsyncResult StartHandshake(Socket socket, CacheOwner cacheOwner, AsyncCallback callback, object state)
	{
		var operation = new Socks5HandshakeOperation(socket, cacheOwner, callback, state);
		operation.Start();
		return operation;
	}

	internal static EndPoint EndHandshake(IAsyncResult asyncResult)
	{
		return AsyncOperation<EndPoint>.EndResult(asyncResult);
	}
}
