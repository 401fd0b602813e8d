/*
 * Base contract for SOCKS5 authentication methods. Each reports its IANA method number and runs
 * its sub-negotiation on a given socket through a Begin/End pair.
 */
namespace Velravex.Net.Proxy.Socks5 {
    public abstract class AuthenticationMethod {
        public abstract byte IanaMethodNumber {
            get;
        }
        public abstract System.IAsyncResult BeginAuthenticate(System.Net.Sockets.Socket socket, System.TimeSpan sendTimeout, System.TimeSpan receiveTimeout, System.AsyncCallback callback, object state);
        public abstract void EndAuthenticate(System.IAsyncResult iar);
        protected AuthenticationMethod() {
        }
    }
}
