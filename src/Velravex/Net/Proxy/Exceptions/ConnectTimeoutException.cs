using System;
using Velravex.Net.Proxy.Resources;

namespace Velravex.Net.Proxy.Exceptions
{
    /// <summary>
    /// The connection to the proxy server timeout.
    /// </summary>
    public class ConnectTimeoutException : CommunicationException
    {
        /// <summary>
        /// Always uses a fixed resource message; the cause is carried only by the inner exception.
        /// </summary>
        public ConnectTimeoutException(Exception innerException) : base(Strings.ConnectTimeoutMessage, innerException)
        {
        }
    }
}
