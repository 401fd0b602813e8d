using System.Net;
using Velravex.Net.Proxy.Socks4;

/// <summary>
/// A SOCKS4 accepted socket that is filled in when the proxy announces the inbound connection.
/// </summary>
internal interface IAcceptedSocketSink
{
    void CompleteAcceptSocket(IPEndPoint remoteEndPoint, ISocks4ListeningSocket originatingSocket);
}
