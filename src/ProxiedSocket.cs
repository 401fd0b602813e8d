using System.Net.Sockets;

using Velravex.Net.Proxy;
using Velravex.Net.Proxy.Socks5;

using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

/// <summary>Wraps a socket which communicates through a SOCKS5 proxy.</summary>
internal class ProxiedSocket : ISocks5ProxiedSocket, IProxiedSocket, IConnectableSocket
{
	private Socket socket;
	private EndPoint remoteEndPoint;

	/// <summary>The underlying socket.</summary>
	public Socket Socket
	{
		get { return socket; }
		private set { socket = value; }
	}

	/// <summary>The remote end point reached through the proxy.</summary>
	public EndPoint RemoteEndPoint
	{
		get { return remoteEndPoint; }
		protected set { remoteEndPoint = value; }
	}

	/// <summary>
	/// Explicit interface method so only IConnectableSocket callers can set the remote end point
	/// from outside.
	/// </summary>
	void IConnectableSocket.SetRemoteEndPoint(EndPoint endPoint)
	{
		RemoteEndPoint = endPoint;
	}

	/// <summary>
	/// The socket is kept as given; it is not checked for null or connection state.
	/// </summary>
	public ProxiedSocket(Socket socket)
	{
		Socket = socket;
	}
}
