/*
 * Holds an accepted socket plus the remote endpoint and originating listening socket; both
 * properties stay null until SetRemoteEndPoint is called.
 */
using System.Net.Sockets;
using Velravex.Net.Proxy;
using Velravex.Net.Proxy.Socks5;

internal class AcceptedSocket : ISocks5AcceptedSocket, IProxiedSocket, IAcceptOperationSocket
{
    public Socket Socket { get; private set; }

    public ISocks5ListeningSocket OriginatingSocket { get; private set; }
    public EndPoint RemoteEndPoint { get; private set; }

    public AcceptedSocket(Socket socket)
    {
        Socket = socket;
    }

    /// <summary>
    /// Socks5AcceptOperation calls this once its handshake finishes.
    /// </summary>
    public void SetRemoteEndPoint(EndPoint remoteEndPoint, ISocks5ListeningSocket originatingSocket)
    {
        RemoteEndPoint = remoteEndPoint;
        OriginatingSocket = originatingSocket;
    }
}
