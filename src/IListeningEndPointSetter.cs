using System.Net;
using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

/// <summary>
/// A SOCKS5 listening socket that receives the end point the proxy bound and the proxy's own end
/// point.
/// </summary>
internal interface IListeningEndPointSetter
{
    void SetListeningEndPoint(EndPoint listeningEndPoint, IPEndPoint serverIPEndPoint);
}
