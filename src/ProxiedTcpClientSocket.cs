/*
 * Gives SOCKS5 proxy code a TcpClient as well as its Socket, since the base constructor receives
 * tcpClient.Client and so both properties refer to the same connection.
 */
using System.Net.Sockets;

using Velravex.Net.Proxy;
using Velravex.Net.Proxy.Socks5;

using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

/// <summary>Wraps a <see cref="System.Net.Sockets.TcpClient"/> which communicates through a SOCKS5 proxy.</summary>
internal class ProxiedTcpClientSocket : ProxiedSocket, ISocks5ProxiedTcpClient, ISocks5ProxiedSocket, IProxiedTcpClient, IProxiedSocket, IConnectableSocket
{
	private TcpClient tcpClient;

	/// <summary>The underlying TCP client.</summary>
	public TcpClient TcpClient
	{
		get { return tcpClient; }
		private set { tcpClient = value; }
	}

	/// <summary>
	/// The class lists IConnectableSocket again, so this implementation replaces the base one for
	/// calls made through that interface; it writes the inherited RemoteEndPoint through its
	/// protected setter.
	/// </summary>
	void IConnectableSocket.SetRemoteEndPoint(EndPoint endPoint)
	{
		RemoteEndPoint = endPoint;
	}

	public ProxiedTcpClientSocket(TcpClient tcpClient) : base(tcpClient.Client)
	{
		TcpClient = tcpClient;
	}
}
