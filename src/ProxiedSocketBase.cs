/// <summary>
/// Holds the socket given to the constructor; its private setter fixes the socket after
/// construction.
/// </summary>
internal class ProxiedSocketBase : Velravex.Net.Proxy.IProxiedSocket {
    private System.Net.Sockets.Socket socket;
    public System.Net.Sockets.Socket Socket {
        get {
            return socket;
        }
        private set {
            socket = value;
        }
    }
    public ProxiedSocketBase(System.Net.Sockets.Socket socket) {
        this.Socket = socket;
    }
}
