using System.Net;

/// <summary>
/// A SOCKS4 listening socket that receives the bound end point and the proxy's end point.
/// </summary>
internal interface IServerEndPointSink
{
    void SetListeningEndPoint(IPEndPoint listeningEndpoint, IPEndPoint serverIPEndPoint);
}
