/// <summary>
/// Sends a SOCKS4 BIND request by reusing Socks4Request's connect and request-building flow with
/// command 2. On success it turns the proxy's reply into the endpoint where the proxy listens. It
/// stores that endpoint, together with the proxy's address, on the listening-socket result before
/// completing. Any other status throws, and the exception propagates out of OnReply.
/// </summary>
internal class Socks4BindRequest<TSocket> : Socks4Request<TSocket> where TSocket : Velravex.Net.Proxy.Socks4.ISocks4ListeningSocket, IServerEndPointSink {
    private readonly System.Net.IPEndPoint listeningEndPoint;
    protected override byte Command {
        get {
            // Goes into the request's command byte instead of the base's 1.
            return 2;
        }
    }
    /// <summary>
    /// listeningEndpoint is passed as the base's destination, so its address and port are what the
    /// request carries.
    /// </summary>
    public Socks4BindRequest(TSocket connectedListeningSocket, System.Net.IPEndPoint listeningEndpoint, System.Net.Sockets.Socket socket, string username, System.Net.IPEndPoint serverIPEndPoint, System.TimeSpan connectTimeout, System.TimeSpan sendTimeout, System.TimeSpan receiveTimeout, System.AsyncCallback callback, object state) : base(connectedListeningSocket, socket, listeningEndpoint, username, serverIPEndPoint, connectTimeout, sendTimeout, receiveTimeout, callback, state) {
        this.listeningEndPoint = listeningEndpoint;
    }
    /// <summary>
    /// Reply layout is version, code, 2-byte big-endian port, then 4-byte IPv4 address.
    /// fullResponse must hold at least 8 bytes.
    /// </summary>
    protected override void OnReply(byte status, byte[] fullResponse) {
        // 90 is the SOCKS4 "request granted" code.
        if (status == 90) {
            System.Collections.Generic.List<byte> reply = new System.Collections.Generic.List<byte>(fullResponse);
            System.Collections.Generic.List<byte> addressBytes = new System.Collections.Generic.List<byte>();
            // Bytes 4 to 7 of the reply hold the bound IPv4 address.
            addressBytes.AddRange(reply.GetRange(4, 4));
            System.Net.IPAddress address = new System.Net.IPAddress(addressBytes.ToArray());
            // The port is big-endian in bytes 2 and 3. For example, 0x1F and 0x90 give 0x1F << 8 |
            // 0x90 = 8080.
            int port = fullResponse[2] << 8 | fullResponse[3];
            System.Net.IPEndPoint boundEndPoint = new System.Net.IPEndPoint(address, port);
            // An all-zero address in the reply is replaced with the proxy's own address, since
            // the client cannot connect to 0.0.0.0; the port from the reply is kept.
            if (object.Equals(boundEndPoint.Address, System.Net.IPAddress.Any)) {
                boundEndPoint = new System.Net.IPEndPoint(this.remoteEndPoint.Address, port);
            }
            TSocket listeningSocket = this.proxiedSocket;
            // The bound endpoint becomes the listening endpoint, and the proxy's own endpoint
            // becomes the server endpoint.
            listeningSocket.SetListeningEndPoint(boundEndPoint, this.remoteEndPoint);
            Complete(this.proxiedSocket, this.CompletedSynchronously);
            return;
        }
        switch (status) {
        case 91:
            // 91 means the request was rejected or failed, 92 that the proxy could not reach
            // identd on the client, and 93 that identd reported a different user id.
            throw new Velravex.Net.Proxy.Exceptions.Socks4.RequestRejectedOrFailedException(Velravex.Net.Proxy.Resources.Strings.RequestRejectedOrFailedMessage);
        case 92:
            throw new Velravex.Net.Proxy.Exceptions.Socks4.IdentdConnectionException(Velravex.Net.Proxy.Resources.Strings.IdentdConnectionMessage);
        case 93:
            throw new Velravex.Net.Proxy.Exceptions.Socks4.IdentdAuthenticationException(Velravex.Net.Proxy.Resources.Strings.IdentdAuthenticationMessage);
        default:
            // Any unlisted code is reported with its raw value and the proxy endpoint.
            throw new Velravex.Net.Proxy.Exceptions.Socks4.Socks4Exception(string.Format(Velravex.Net.Proxy.Resources.Strings.UnknownReplyCodeMessage, status, this.remoteEndPoint));
        }
    }
}
