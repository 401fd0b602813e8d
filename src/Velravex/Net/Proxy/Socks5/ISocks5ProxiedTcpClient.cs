namespace Velravex.Net.Proxy.Socks5
{
	/// <summary>
	/// A TcpClient connected through a SOCKS5 proxy.
	/// </summary>
	public interface ISocks5ProxiedTcpClient : ISocks5ProxiedSocket, IProxiedTcpClient
	{
	}
}
