namespace Velravex.Net.Proxy.HttpConnect
{
    /// <summary>
    /// Provides HTTP Basic authentication.
    /// </summary>
    public sealed class HttpBasicAuthentication : AuthenticationMethod
    {
        /// <summary>
        /// Set only through the constructor, since the property setter is private.
        /// </summary>
        private string _username;
        private string _password;

        public string Username
        {
            get
            {
                return _username;
            }
            private set
            {
                _username = value;
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            private set
            {
                _password = value;
            }
        }

        /// <summary>
        /// Initializes an instance of <see cref="HttpBasicAuthentication"/> providing the username and password.
        /// </summary>
        /// <param name="username">The destination host username.</param>
        /// <param name="password">The destination host password.</param>
        public HttpBasicAuthentication(string username, string password)
	    {
		    // A null username is stored as an empty string, so Username is never null after
		    // construction.
		    Username = username ?? string.Empty;
		    // Same rule as the username: a null password becomes an empty string, never null.
		    Password = password ?? string.Empty;
	    }
    }
}
