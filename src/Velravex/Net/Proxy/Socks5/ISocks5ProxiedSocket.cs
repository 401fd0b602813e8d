/*
 * Proxied socket that also exposes a remote endpoint, typed as a general EndPoint.
 */
#region Usings

using System.Net;

#endregion

namespace Velravex.Net.Proxy.Socks5
{
	public interface ISocks5ProxiedSocket : IProxiedSocket
	{
		EndPoint RemoteEndPoint { get; }
	}
}
