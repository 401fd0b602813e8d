/*
 * Base class of the Socks4 errors, also thrown directly for a reply code that isn't recognised.
 */
using System;
using System.Security.Permissions;

namespace Velravex.Net.Proxy.Exceptions.Socks4
{
    [Serializable()]
    public class Socks4Exception
        : CommunicationException
    {
        internal Socks4Exception(string message)
            : base(message)
        {
        }
    }
}
