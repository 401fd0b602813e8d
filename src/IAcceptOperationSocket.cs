using Velravex.Net.Proxy.Socks5;

/// <summary>
/// A SOCKS5 accepted socket that is filled in when the proxy announces the inbound connection.
/// </summary>
internal interface IAcceptOperationSocket
{
    void SetRemoteEndPoint(EndPoint remoteEndPoint, ISocks5ListeningSocket originatingSocket);
}
