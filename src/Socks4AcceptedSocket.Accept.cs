internal partial class Socks4AcceptedSocket {
    /// <summary>
    /// Stores the accepted peer's end point and the listening socket the connection came through.
    /// </summary>
    public void CompleteAcceptSocket(System.Net.IPEndPoint remoteEndPoint, Velravex.Net.Proxy.Socks4.ISocks4ListeningSocket originatingSocket) {
        this.RemoteEndPoint = remoteEndPoint;
        this.OriginatingSocket = originatingSocket;
    }
}
