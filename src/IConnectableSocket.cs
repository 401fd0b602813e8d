using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

/// <summary>
/// A SOCKS5 connect result that records the end point the proxy reports.
/// </summary>
internal interface IConnectableSocket
{
    void SetRemoteEndPoint(EndPoint endPoint);
}
