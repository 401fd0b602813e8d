/*
 * Communication error with a caller-given message; the internal constructor limits creation to
 * this assembly.
 */
using System;

namespace Velravex.Net.Proxy.Exceptions.HttpConnect
{
    [Serializable]
    public class HttpException : CommunicationException
    {
        internal HttpException(string message) : base(message)
        {
        }
    }
}
