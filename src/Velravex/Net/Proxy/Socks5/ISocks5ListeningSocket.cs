#region Usings

using System.Net;

#endregion

namespace Velravex.Net.Proxy.Socks5
{
	/// <summary>
	/// Unlike the SOCKS4 listener, the listening endpoint is a general EndPoint, not an IPEndPoint.
	/// </summary>
	public interface ISocks5ListeningSocket : IProxiedSocket
	{
		/// <summary>
		/// Gets the proxies endpoint.
		/// </summary>
		IPEndPoint ServerIPEndPoint { get; }

		/// <summary>
		/// Gets the endpoint on which the proxy is listening for incoming connections once a BIND command has been issued.
		/// </summary>
		EndPoint ListeningEndPoint { get; }
	}
}
