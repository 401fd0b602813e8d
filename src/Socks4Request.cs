/// <summary>
/// Makes a SOCKS4 request to a destination through a proxy. The base connects to the proxy and then
/// calls OnConnectSucceeded. That method writes the request and sends it with SendBytes. The
/// reply's status byte comes back through OnReply. Status 90 completes the operation with the
/// proxied socket, and every other code throws a SOCKS4-specific exception. Subclasses change the
/// command byte through Command and can override OnReply to read more of the reply, as the BIND
/// variant does.
/// </summary>
internal class Socks4Request<TSocket> : HostConnectOperation<TSocket>, IProxyRequest<TSocket>, IAsyncOperation<TSocket>, System.IAsyncResult where TSocket : Velravex.Net.Proxy.IProxiedSocket {
    private readonly System.Net.IPEndPoint destinationEndPoint;
    protected virtual byte Command {
        get {
            // 1 is the SOCKS4 CONNECT command.
            return 1;
        }
    }
    public Socks4Request(TSocket destinationSocket, System.Net.Sockets.Socket socket, System.Net.IPEndPoint destinationIPEndPoint, string username, System.Net.IPEndPoint serverIPEndPoint, System.TimeSpan connectTimeout, System.TimeSpan sendTimeout, System.TimeSpan receiveTimeout, System.AsyncCallback callback, object state) : base(destinationSocket, socket, username, serverIPEndPoint, connectTimeout, sendTimeout, receiveTimeout, callback, state) {
        // SOCKS4 carries only a 4-byte address, so a null destination and one that is not IPv4 are
        // both rejected at construction.
        if (destinationIPEndPoint == null) {
            throw new System.ArgumentNullException(ResourceStringLoader.GetString(35090));
        }
        if (destinationIPEndPoint.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
            throw new System.ArgumentException(ResourceStringLoader.GetString(35090));
        }
        destinationEndPoint = destinationIPEndPoint;
    }
    protected override void OnConnectSucceeded() {
        try {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream)) {
                    // The layout is version 4, the command, the destination port, the destination
                    // address, then the user id and a terminator.
                    writer.Write((byte)4);
                    writer.Write(Command);
                    writer.Write(AddressEncoder.ToPortBytes(destinationEndPoint.Port));
                    writer.Write(AddressEncoder.ToAddressBytes(destinationEndPoint.Address));
                    // The user id comes from username. Null becomes empty, so the field then sends
                    // only the NUL terminator.
                    string userId = username;
                    if (userId == null) {
                        userId = string.Empty;
                    }
                    writer.Write(System.Text.Encoding.ASCII.GetBytes(userId));
                    writer.Write((byte)0);
                }
                // The stream is read after the writer's using block ends, so every byte has been
                // flushed into it.
                this.SendBytes(stream.ToArray());
            }
        } catch (System.Exception ex) {
            // Errors while building or starting the send complete the operation with that
            // exception rather than propagating.
            Complete(this.CompletedSynchronously, ex);
        }
    }
    protected override void OnReply(byte status, byte[] fullResponse) {
        if (status == 90) {
            // 90 means granted, and the caller receives the socket passed in as destinationSocket.
            Complete(this.proxiedSocket, this.CompletedSynchronously);
            return;
        }
        switch (status) {
        case 91:
            throw new Velravex.Net.Proxy.Exceptions.Socks4.RequestRejectedOrFailedException(Velravex.Net.Proxy.Resources.Strings.RequestRejectedOrFailedMessage);
        case 92:
            throw new Velravex.Net.Proxy.Exceptions.Socks4.IdentdConnectionException(Velravex.Net.Proxy.Resources.Strings.IdentdConnectionMessage);
        case 93:
            throw new Velravex.Net.Proxy.Exceptions.Socks4.IdentdAuthenticationException(Velravex.Net.Proxy.Resources.Strings.IdentdAuthenticationMessage);
        default:
            // Unknown codes are reported with their raw value and the destination endpoint.
            throw new Velravex.Net.Proxy.Exceptions.Socks4.Socks4Exception(string.Format(Velravex.Net.Proxy.Resources.Strings.UnknownReplyCodeMessage, status, destinationEndPoint));
        }
    }
}
