/*
 * Base for communication failures; its constructors are internal, so other assemblies can create
 * these only through subclasses' public constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Velravex.Net.Proxy.Exceptions
{
    [Serializable]
    public class CommunicationException : ComponentException
    {
        internal CommunicationException()
        {
        }

        internal CommunicationException(string message) : base(message)
        {
        }

        internal CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets serialization rebuild an instance of this [Serializable] type from its stored data.
        /// </summary>
        internal CommunicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
