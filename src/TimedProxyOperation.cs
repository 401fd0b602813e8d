/// <summary>
/// Abstract handshake step that sets ReplyLength to 3 and forwards every constructor argument
/// unchanged to SocketHandshakeOperation.
/// </summary>
internal abstract class TimedProxyOperation<TSocket> : SocketHandshakeOperation<TSocket> {
    protected TimedProxyOperation(TSocket connectingSocket, System.Net.Sockets.Socket socket, System.Net.IPEndPoint endpoint, System.Nullable<System.TimeSpan> receiveTimeout, System.AsyncCallback callback, object state) : base(connectingSocket, socket, endpoint, receiveTimeout, callback, state) {
    }
    protected override int ReplyLength {
        get {
            return 3;
        }
    }
}
