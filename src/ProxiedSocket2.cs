using System.Net.Sockets;
using Velravex.Net.Proxy;

/// <summary>
/// Wraps a plain socket so operations can hand it back as their result.
/// </summary>
internal class ProxiedSocket2 : IProxiedSocket
{
    System.Net.Sockets.Socket _socket;
    public System.Net.Sockets.Socket Socket { get { return _socket; } private set { _socket = value; } }

    #region Constructor

    public ProxiedSocket2(System.Net.Sockets.Socket socket)
    {
        this.Socket = socket;
    }

    #endregion
}
