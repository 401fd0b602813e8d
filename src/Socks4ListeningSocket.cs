/// <summary>
/// Result of a SOCKS4 bind. Its endpoints stay null until the bind reply fills them in through
/// SetListeningEndPoint.
/// </summary>
internal class Socks4ListeningSocket : Velravex.Net.Proxy.Socks4.ISocks4ListeningSocket, Velravex.Net.Proxy.IProxiedSocket, IServerEndPointSink {
    private System.Net.Sockets.Socket socket;
    private System.Net.IPEndPoint serverIPEndPoint;
    private System.Net.IPEndPoint listeningEndPoint;
    public System.Net.Sockets.Socket Socket {
        get {
            return socket;
        }
        private set {
            socket = value;
        }
    }
    public System.Net.IPEndPoint ServerIPEndPoint {
        get {
            return serverIPEndPoint;
        }
        private set {
            serverIPEndPoint = value;
        }
    }
    public System.Net.IPEndPoint ListeningEndPoint {
        get {
            return listeningEndPoint;
        }
        // Unlike the other setters this one is protected, so derived classes can also set the
        // listening endpoint.
        protected set {
            listeningEndPoint = value;
        }
    }
    public Socks4ListeningSocket(System.Net.Sockets.Socket socket) {
        this.Socket = socket;
    }
    /// <summary>
    /// Explicit implementation, so it can be called only through IServerEndPointSink, which is how
    /// Socks4BindRequest reaches it through its TSocket constraint.
    /// </summary>
    void IServerEndPointSink.SetListeningEndPoint(System.Net.IPEndPoint listeningEndpoint, System.Net.IPEndPoint serverIPEndPoint) {
        // The argument order is listening endpoint first, then server endpoint, matching the
        // interface.
        this.ListeningEndPoint = listeningEndpoint;
        this.ServerIPEndPoint = serverIPEndPoint;
    }
}
