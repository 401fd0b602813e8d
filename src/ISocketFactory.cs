using System.Net.Sockets;

/// <summary>
/// Creates the sockets a client binds before it connects to the proxy.
/// </summary>
internal interface ISocketFactory
{
    Socket CreateSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType);
}
