/*
 * Implements the SOCKS5 "no authentication required" method, IANA number 0. It sends nothing on
 * the socket, and each BeginAuthenticate returns an operation that is already completed.
 */
namespace Velravex.Net.Proxy.Socks5 {
    public sealed class AnonymousAuthentication : AuthenticationMethod {
        public override byte IanaMethodNumber {
            get {
                return 0;
            }
        }
        public override System.IAsyncResult BeginAuthenticate(System.Net.Sockets.Socket socket, System.TimeSpan sendTimeout, System.TimeSpan receiveTimeout, System.AsyncCallback callback, object state) {
            AnonymousAuthenticationOperation operation = new AnonymousAuthenticationOperation(callback, state);
            // The socket and both timeouts are ignored, and the operation is marked successful
            // before it is returned.
            operation.CompleteAuthentication();
            return operation;
        }
        public override void EndAuthenticate(System.IAsyncResult iar) {
            AnonymousAuthenticationOperation.EndAuthentication(iar);
        }
        public AnonymousAuthentication() {
        }
    }
}
