/*
 * Begin/End asynchronous contract for connecting to a target endpoint and getting back a proxied
 * socket or TCP client. The out type parameters let each implementer name its own result types.
 * Every Begin overload also returns, through an out parameter, an operation that the caller may
 * cancel.
 */
#region Usings

using System;
using System.Net;
using System.Net.Sockets;

#endregion

namespace Velravex.Net.Proxy
{
	public interface IProxyClient<out TProxiedSocket, out TProxiedTcpClient>
		where TProxiedSocket : IProxiedSocket
		where TProxiedTcpClient : IProxiedTcpClient
	{
		/// <summary>
		/// Starts from a local endpoint, while the overload below reuses a socket that the caller
		/// supplies.
		/// </summary>
		IAsyncResult BeginConnect(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state);

		IAsyncResult BeginConnect(System.Net.Sockets.Socket socket, IPEndPoint targetIPEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state);

		/// <summary>
		/// Takes the IAsyncResult that one of the BeginConnect overloads returned.
		/// </summary>
		TProxiedSocket EndConnect(IAsyncResult result);

		IAsyncResult BeginConnectTcpClient(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state);

		IAsyncResult BeginConnectTcpClient(TcpClient tcpClient, IPEndPoint targetIPEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state);

		TProxiedTcpClient EndConnectTcpClient(IAsyncResult result);
	}
}
