using System;
using System.Runtime.Serialization;

namespace Velravex.Net.Proxy.Exceptions
{
    /// <summary>
    /// Exceptions that are thrown by one or more types in this project.
    /// </summary>
    [Serializable]
    public abstract class ComponentException : ApplicationException
    {
        /// <summary>
        /// The constructors are internal, so only this library can create derived exceptions.
        /// </summary>
        internal ComponentException()
        {
        }

        internal ComponentException(string message) : base(message)
        {
        }

        internal ComponentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed so derived types can be deserialized, since the class is marked Serializable.
        /// </summary>
        protected internal ComponentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
