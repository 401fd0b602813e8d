internal partial class Socks4AcceptedSocket : Velravex.Net.Proxy.Socks4.ISocks4AcceptedSocket, Velravex.Net.Proxy.IProxiedSocket, IAcceptedSocketSink {
    private System.Net.Sockets.Socket socket;
    private Velravex.Net.Proxy.Socks4.ISocks4ListeningSocket originatingSocket;
    private System.Net.IPEndPoint remoteEndPoint;
    public System.Net.Sockets.Socket Socket {
        get {
            return socket;
        }
        private set {
            socket = value;
        }
    }
    /// <summary>
    /// OriginatingSocket and RemoteEndPoint have private setters, so only code inside this class
    /// can assign them.
    /// </summary>
    public Velravex.Net.Proxy.Socks4.ISocks4ListeningSocket OriginatingSocket {
        get {
            return originatingSocket;
        }
        private set {
            originatingSocket = value;
        }
    }
    public System.Net.IPEndPoint RemoteEndPoint {
        get {
            return remoteEndPoint;
        }
        private set {
            remoteEndPoint = value;
        }
    }
    /// <summary>
    /// Only the socket is set here; the other two properties stay null until assigned inside the
    /// class.
    /// </summary>
    public Socks4AcceptedSocket(System.Net.Sockets.Socket socket) {
        this.Socket = socket;
    }
}
