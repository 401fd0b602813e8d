/*
 * Wraps the failure raised when a socket is disposed while a request is being sent, using a fixed
 * message.
 */
using Velravex.Net.Proxy.Resources;
using System;
using System.Security.Permissions;

namespace Velravex.Net.Proxy.Exceptions
{
    public class SendTimeoutException
        : CommunicationException
    {
        internal SendTimeoutException(System.Exception inner)
            : base(Strings.SendTimeoutMessage, inner)
        {
        }
    }
}
