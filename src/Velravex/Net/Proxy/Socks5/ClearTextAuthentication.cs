/*
 * Implements the SOCKS5 username/password method, IANA number 2. It stores the credentials as
 * non-null strings. Each BeginAuthenticate creates a new ClearTextAuthenticationOperation and
 * starts sending at once. Send and receive failures are reported through the returned IAsyncResult
 * when EndAuthenticate is called, not thrown from Begin.
 */
namespace Velravex.Net.Proxy.Socks5 {
    public sealed class ClearTextAuthentication : AuthenticationMethod {
        private string username;
        private string password;
        public string Username {
            get {
                return username;
            }
            private set {
                username = value;
            }
        }
        public string Password {
            get {
                return password;
            }
            private set {
                password = value;
            }
        }
        public ClearTextAuthentication(string username, string password) {
            // Null becomes empty, so Username and Password never return null.
            string user = username;
            if (username == null) {
                user = string.Empty;
            }
            this.Username = user;
            string secret = password;
            if (password == null) {
                secret = string.Empty;
            }
            this.Password = secret;
        }
        public override byte IanaMethodNumber {
            get {
                return 2;
            }
        }
        public override System.IAsyncResult BeginAuthenticate(System.Net.Sockets.Socket socket, System.TimeSpan sendTimeout, System.TimeSpan receiveTimeout, System.AsyncCallback callback, object state) {
            // A null socket makes the operation's constructor throw ArgumentNullException straight
            // out of BeginAuthenticate.
            ClearTextAuthenticationOperation operation = new ClearTextAuthenticationOperation(socket, this.Username, this.Password, sendTimeout, receiveTimeout, callback, state);
            // SendCredentials catches its own errors and records them on the operation.
            operation.SendCredentials();
            return operation;
        }
        public override void EndAuthenticate(System.IAsyncResult iar) {
            ClearTextAuthenticationOperation.EndAuthentication(iar);
        }
    }
}
