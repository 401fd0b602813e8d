/*
 * Socks4 error thrown when the reply status equals the base table value, the first recognised
 * failure code.
 */
using Velravex.Net.Proxy.Resources;
using System;
using System.Security.Permissions;

namespace Velravex.Net.Proxy.Exceptions.Socks4
{
    [Serializable()]
    public class RequestRejectedOrFailedException
        : Socks4Exception
    {
        internal RequestRejectedOrFailedException(string message)
            : base(message)
        {
        }
    }
}
