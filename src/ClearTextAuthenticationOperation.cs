/// <summary>
/// Runs the SOCKS5 username/password sub-negotiation on a socket that is already connected to the
/// proxy. SendCredentials builds the request and starts an async send. OnCredentialsSent ends that
/// send and asks for the 2-byte reply. OnReplyReceived checks the status byte and completes the
/// operation. Failures at every stage are turned into proxy exceptions and passed to Complete
/// rather than thrown to the caller. EndAuthentication then surfaces them.
/// </summary>
internal class ClearTextAuthenticationOperation : AsyncOperationBase {
    private readonly System.Net.Sockets.Socket socket;
    private readonly System.TimeSpan sendTimeout;
    private readonly System.TimeSpan receiveTimeout;
    private readonly string username;
    private readonly string password;
    internal ClearTextAuthenticationOperation(System.Net.Sockets.Socket socket, string username, string password, System.TimeSpan sendTimeout, System.TimeSpan receiveTimeout, System.AsyncCallback callback, object state) : base(callback, state) {
        if (socket == null) {
            // Only the socket is validated here; null username and password are allowed and
            // normalised below.
            throw new System.ArgumentNullException(ResourceStringLoader.GetString(35075));
        }
        this.socket = socket;
        this.sendTimeout = sendTimeout;
        this.receiveTimeout = receiveTimeout;
        // Null credentials become empty strings so that GetBytes never sees null and the request
        // carries a zero-length field.
        string user = username;
        if (username == null) {
            user = string.Empty;
        }
        this.username = user;
        string secret = password;
        if (password == null) {
            secret = string.Empty;
        }
        this.password = secret;
    }
    internal void SendCredentials() {
        try {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream)) {
                    // Encoding.ASCII replaces any non-ASCII character with '?', so such
                    // credentials reach the proxy altered.
                    byte[] usernameBytes = System.Text.Encoding.ASCII.GetBytes(this.username);
                    byte[] passwordBytes = System.Text.Encoding.ASCII.GetBytes(this.password);
                    // Layout is sub-negotiation version 1, a length byte, the username, a length
                    // byte, then the password. For example, "bob"/"pw" gives 01 03 62 6F 62 02 70
                    // 77.
                    writer.Write((byte)1);
                    writer.Write((byte)usernameBytes.Length);
                    writer.Write(usernameBytes);
                    writer.Write((byte)passwordBytes.Length);
                    writer.Write(passwordBytes);
                }
                // ToArray runs after the writer's using block, so the writer has flushed
                // everything into the stream; MemoryStream.ToArray still works after the writer
                // closes it.
                new TcpSendOperation(this.socket, stream.ToArray(), this.sendTimeout, null, new System.AsyncCallback(ClearTextAuthenticationOperation.OnCredentialsSent), this).StartSend();
            }
        } catch (System.Exception ex) {
            // The failure is delivered through Complete, so BeginAuthenticate still returns a
            // result and EndAuthentication reports the error.
            this.Complete(this.CompletedSynchronously, new Velravex.Net.Proxy.Exceptions.Socks5.Socks5Exception(ex));
        }
    }
    private static void OnCredentialsSent(System.IAsyncResult iar) {
        ClearTextAuthenticationOperation operation = (ClearTextAuthenticationOperation)iar.AsyncState;
        try {
            // Rethrows any send failure, which is then classified by the catch below.
            TcpSendOperation.CompleteSendOperation(iar);
            // The reply is a version byte and a status byte; OnReplyReceived handles it with the
            // same operation as state.
            new SocketReceiver(operation.socket, 2, new System.Nullable<System.TimeSpan>(operation.receiveTimeout), null, new System.AsyncCallback(ClearTextAuthenticationOperation.OnReplyReceived), operation).Drain();
        } catch (System.Exception ex) {
            // An ObjectDisposedException, bare or wrapped in an IOException, is reported as a send
            // timeout; anything else becomes a Socks5Exception.
            if (ex is System.ObjectDisposedException || (ex is System.IO.IOException && ex.InnerException is System.ObjectDisposedException)) {
                operation.Complete(operation.CompletedSynchronously, new Velravex.Net.Proxy.Exceptions.SendTimeoutException(ex));
            } else {
                operation.Complete(operation.CompletedSynchronously, new Velravex.Net.Proxy.Exceptions.Socks5.Socks5Exception(ex));
            }
        }
    }
    private static void OnReplyReceived(System.IAsyncResult iar) {
        ClearTextAuthenticationOperation operation = (ClearTextAuthenticationOperation)iar.AsyncState;
        try {
            System.Collections.Generic.List<byte> reply = new System.Collections.Generic.List<byte>(AsyncOperation<System.Collections.Generic.IEnumerable<byte>>.EndResult(iar));
            // Only the status byte at index 1 is checked, and any non-zero value means the proxy
            // refused the credentials.
            if (reply[1] != 0) {
                // This throw lands in the catch below, which wraps it according to its type.
                throw new Velravex.Net.Proxy.Exceptions.CommunicationException(Velravex.Net.Proxy.Resources.Strings.CredentialsRefusedMessage);
            }
            operation.Complete(operation.CompletedSynchronously);
        } catch (System.Exception ex) {
            if (ex is System.ObjectDisposedException || (ex is System.IO.IOException && ex.InnerException is System.ObjectDisposedException)) {
                operation.Complete(operation.CompletedSynchronously, new Velravex.Net.Proxy.Exceptions.ReceiveTimeoutException(ex));
            } else if (ex is ConnectionException) {
                operation.Complete(operation.CompletedSynchronously, new Velravex.Net.Proxy.Exceptions.HandshakeException(ex));
            } else {
                operation.Complete(operation.CompletedSynchronously, new Velravex.Net.Proxy.Exceptions.Socks5.Socks5Exception(ex));
            }
        }
    }
    internal static void EndAuthentication(System.IAsyncResult iar) {
        AsyncOperationBase.EndOperation<ClearTextAuthenticationOperation>(iar);
    }
}
