/*
 * Accepted socket that links back to its listening socket and exposes the remote endpoint as a
 * general EndPoint.
 */
#region Usings

using System.Net;

#endregion

namespace Velravex.Net.Proxy.Socks5
{
	public interface ISocks5AcceptedSocket : IProxiedSocket
	{
		ISocks5ListeningSocket OriginatingSocket { get; }
		EndPoint RemoteEndPoint { get; }
	}
}
