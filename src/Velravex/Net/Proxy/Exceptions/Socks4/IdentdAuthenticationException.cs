/*
 * Socks4 error thrown by Socks4AcceptOperation for the third reply code it recognises; it only
 * passes its message to the base class.
 */
using Velravex.Net.Proxy.Resources;
using System;
using System.Security.Permissions;

namespace Velravex.Net.Proxy.Exceptions.Socks4
{
    [Serializable()]
    public class IdentdAuthenticationException
        : Socks4Exception
    {
        internal IdentdAuthenticationException(string message)
            : base(message)
        {
        }
    }
}
