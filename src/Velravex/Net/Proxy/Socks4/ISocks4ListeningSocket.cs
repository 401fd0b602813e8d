#region Usings

using System.Net;

#endregion

namespace Velravex.Net.Proxy.Socks4
{
	/// <summary>
	/// Signals a proxy implementing this interface provides BIND support.
	/// </summary>
	public interface ISocks4ListeningSocket : IProxiedSocket
	{
		/// <summary>
		/// Gets the proxies endpoint.
		/// </summary>
		IPEndPoint ServerIPEndPoint { get; }

		/// <summary>
		/// Gets the endpoint on which the proxy is listening for incoming connections once a BIND command has been issued.
		/// </summary>
		IPEndPoint ListeningEndPoint { get; }
	}
}
