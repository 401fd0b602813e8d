/*
 * Socks4 error thrown for the second recognised reply code; unlike its siblings, its constructor
 * is public.
 */
using System;
using System.Security.Permissions;

namespace Velravex.Net.Proxy.Exceptions.Socks4
{
    [Serializable()]
    public class IdentdConnectionException
        : Socks4Exception
    {
        public IdentdConnectionException(string message)
            : base(message)
        {
        }
    }
}
