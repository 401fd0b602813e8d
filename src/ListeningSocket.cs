/*
 * Wraps a socket and records the listening endpoint and server address passed through
 * IListeningEndPointSetter; both properties stay null until then.
 */
using System.Net;
using System.Net.Sockets;
using Velravex.Net.Proxy;
using Velravex.Net.Proxy.Socks5;
using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

internal class ListeningSocket : ISocks5ListeningSocket, IProxiedSocket, IListeningEndPointSetter
{
    public Socket Socket { get; private set; }

    public IPEndPoint ServerIPEndPoint { get; private set; }
    public EndPoint ListeningEndPoint { get; protected set; }

    public ListeningSocket(Socket socket)
    {
        Socket = socket;
    }

    /// <summary>
    /// This is an explicit implementation. Outside subclasses, these values can only be set through
    /// an IListeningEndPointSetter reference.
    /// </summary>
    void IListeningEndPointSetter.SetListeningEndPoint(EndPoint listeningEndPoint, IPEndPoint serverIpEndPoint)
    {
        ListeningEndPoint = listeningEndPoint;
        ServerIPEndPoint = serverIpEndPoint;
    }
}
