/*
 * Accepted socket that links back to the listening socket it came from and exposes the remote
 * IPEndPoint.
 */
#region Usings

using System.Net;

#endregion

namespace Velravex.Net.Proxy.Socks4
{
	public interface ISocks4AcceptedSocket : IProxiedSocket
	{
		ISocks4ListeningSocket OriginatingSocket { get; }
		IPEndPoint RemoteEndPoint { get; }
	}
}
