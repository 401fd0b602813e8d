namespace Velravex.Net.Proxy.HttpConnect
{
    /// <summary>
    /// Base class for authentication methods.
    /// </summary>
    public abstract class AuthenticationMethod
    {
        /// <summary>
        /// Protected so only derived types can be created; it carries no state of its own.
        /// </summary>
        protected AuthenticationMethod()
        {
        }
    }
}
