/*
 * Contracts that expose the Socket behind a proxied connection, plus a variant that also exposes a
 * TcpClient.
 */
#region Usings

using System.Net.Sockets;

#endregion

namespace Velravex.Net.Proxy
{
	public interface IProxiedSocket
	{
		Socket Socket { get; }
	}

	public interface IProxiedTcpClient : IProxiedSocket
	{
		TcpClient TcpClient { get; }
	}
}
