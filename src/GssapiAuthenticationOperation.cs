/// <summary>
/// Performs Negotiate (GSSAPI) client authentication over the proxy socket by using
/// NegotiateStream. Negotiate wraps the socket in streams that leave it open, keeps the
/// NegotiateStream in a field, and starts BeginAuthenticateAsClient. OnAuthenticated reads that
/// field to end the exchange and complete the operation. The field must therefore be assigned
/// before the async call begins. Each failure completes the operation with a Socks5Exception built
/// from the exception's ToString text, and EndAuthentication reports it.
/// </summary>
internal class GssapiAuthenticationOperation : AsyncOperationBase {
    private readonly System.Net.Sockets.Socket socket;
    private readonly System.Net.NetworkCredential credential;
    private readonly string spn;
    private readonly System.Net.Security.ProtectionLevel protectionLevel;
    private readonly System.Security.Principal.TokenImpersonationLevel impersonationLevel;
    private System.Net.Security.NegotiateStream negotiateStream;
    internal GssapiAuthenticationOperation(System.Net.Sockets.Socket socket, System.Net.NetworkCredential credential, string spn, System.Net.Security.ProtectionLevel protectionLevel, System.Security.Principal.TokenImpersonationLevel impersonationLevel, System.AsyncCallback callback, object state) : base(callback, state) {
        if (socket == null) {
            throw new System.ArgumentNullException(ResourceStringLoader.GetString(35075));
        }
        if (credential == null) {
            // Unlike the SPN, the credential is required.
            throw new System.ArgumentNullException(ResourceStringLoader.GetString(35839));
        }
        this.socket = socket;
        this.credential = credential;
        this.spn = spn;
        this.protectionLevel = protectionLevel;
        this.impersonationLevel = impersonationLevel;
    }
    internal void Negotiate() {
        try {
            // ownsSocket is false, so disposing this stream does not close the socket that the
            // rest of the SOCKS exchange still uses.
            System.Net.Sockets.NetworkStream stream = new System.Net.Sockets.NetworkStream(socket, System.IO.FileAccess.ReadWrite, false);
            // leaveInnerStreamOpen is true, so disposing the NegotiateStream does not dispose the
            // NetworkStream under it.
            this.negotiateStream = new System.Net.Security.NegotiateStream(stream, true);
            negotiateStream.BeginAuthenticateAsClient(credential, spn, protectionLevel, impersonationLevel, new System.AsyncCallback(GssapiAuthenticationOperation.OnAuthenticated), this);
        } catch (System.Exception ex) {
            // The failure happened before any async work started, so the operation is completed as
            // synchronous.
            this.Complete(true, new Velravex.Net.Proxy.Exceptions.Socks5.Socks5Exception(ex.ToString()));
        }
    }
    private static void OnAuthenticated(System.IAsyncResult iar) {
        GssapiAuthenticationOperation operation = (GssapiAuthenticationOperation)iar.AsyncState;
        try {
            // EndAuthenticateAsClient rethrows any authentication failure, and the catch below
            // then reports it.
            operation.negotiateStream.EndAuthenticateAsClient(iar);
            operation.Complete(operation.CompletedSynchronously);
        } catch (System.Exception ex) {
            operation.Complete(operation.CompletedSynchronously, new Velravex.Net.Proxy.Exceptions.Socks5.Socks5Exception(ex.ToString()));
        }
    }
    internal static void EndAuthentication(System.IAsyncResult iar) {
        AsyncOperationBase.EndOperation<GssapiAuthenticationOperation>(iar);
    }
}
