/*
 * Wraps the failure raised when a socket is disposed while a handshake reply is being read, using
 * a fixed message.
 */
using Velravex.Net.Proxy.Resources;
using System;
using System.Security.Permissions;

namespace Velravex.Net.Proxy.Exceptions
{
    public class ReceiveTimeoutException
        : CommunicationException
    {
        internal ReceiveTimeoutException(System.Exception inner)
            : base(Strings.ReceiveTimeoutMessage, inner)
        {
        }
    }
}
