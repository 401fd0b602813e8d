/*
 * Implements the SOCKS5 GSSAPI method, IANA number 1, by using a NetworkCredential and
 * NegotiateStream settings. The credential is fixed at construction. Spn, ProtectionLevel and
 * ImpersonationLevel are public settings that each BeginAuthenticate reads at call time and passes
 * to a new GssapiAuthenticationOperation. That operation starts negotiating immediately, and its
 * result or error is collected through EndAuthenticate.
 */
namespace Velravex.Net.Proxy.Socks5 {
    public sealed class GssapiAuthentication : AuthenticationMethod {
        private System.Net.NetworkCredential credential;
        private string spn;
        private System.Net.Security.ProtectionLevel protectionLevel;
        private System.Security.Principal.TokenImpersonationLevel impersonationLevel;
        public System.Net.NetworkCredential Credential {
            get {
                return credential;
            }
            private set {
                credential = value;
            }
        }
        public string Spn {
            get {
                return this.spn;
            }
            set {
                spn = value;
            }
        }
        public System.Net.Security.ProtectionLevel ProtectionLevel {
            get {
                return this.protectionLevel;
            }
            set {
                protectionLevel = value;
            }
        }
        public System.Security.Principal.TokenImpersonationLevel ImpersonationLevel {
            get {
                return this.impersonationLevel;
            }
            set {
                impersonationLevel = value;
            }
        }
        /// <summary>
        /// Uses an empty domain.
        /// </summary>
        public GssapiAuthentication(string username, string password) : this(username, password, string.Empty) {
        }
        public GssapiAuthentication(string username, string password, string domain) : this(new System.Net.NetworkCredential(username, password, domain)) {
        }
        /// <summary>
        /// All constructors end here, so a credential is always present.
        /// </summary>
        public GssapiAuthentication(System.Net.NetworkCredential credential) {
            if (credential == null) {
                throw new System.ArgumentNullException(ResourceStringLoader.GetString(35839));
            }
            Credential = credential;
            // Defaults are an empty SPN, ProtectionLevel.None (no signing or encryption after
            // authentication) and Identification (the server may identify the client but not
            // impersonate it).
            this.Spn = string.Empty;
            this.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            this.ImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Identification;
        }
        public override byte IanaMethodNumber {
            get {
                return 1;
            }
        }
        public override System.IAsyncResult BeginAuthenticate(System.Net.Sockets.Socket socket, System.TimeSpan sendTimeout, System.TimeSpan receiveTimeout, System.AsyncCallback callback, object state) {
            // Passes the property values as they are at this call, so changes made later do not
            // affect an operation already started.
            GssapiAuthenticationOperation operation = new GssapiAuthenticationOperation(socket, this.Credential, this.Spn, this.ProtectionLevel, this.ImpersonationLevel, callback, state);
            // Negotiate catches startup errors and completes the operation with them instead of
            // throwing.
            operation.Negotiate();
            return operation;
        }
        public override void EndAuthenticate(System.IAsyncResult iar) {
            GssapiAuthenticationOperation.EndAuthentication(iar);
        }
    }
}
