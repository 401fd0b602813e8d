/*
 * Handshake failure with a fixed resource message; the underlying failure is kept as the inner
 * exception.
 */
using System;
using Velravex.Net.Proxy.Resources;

namespace Velravex.Net.Proxy.Exceptions
{
    public class HandshakeException : CommunicationException
    {
        public HandshakeException(Exception innerException) : base(Strings.HandshakeFailedMessage, innerException)
        {
        }
    }
}
