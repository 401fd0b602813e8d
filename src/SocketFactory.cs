/*
 * Creates a new Socket from the given address family, socket type and protocol.
 */
using System.Net.Sockets;

internal sealed class SocketFactory : ISocketFactory
{
	public Socket CreateSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
	{
		return new Socket(addressFamily, socketType, protocolType);
	}
}
