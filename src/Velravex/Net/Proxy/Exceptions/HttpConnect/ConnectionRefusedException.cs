/*
 * Error raised when a proxy answers with a status code outside the accepted range; it carries the
 * reply's lines as HttpHeaders. A null header collection is replaced by a new array, so the
 * constructor never stores null.
 */
using Velravex.Net.Proxy.Resources;
using System;
using System.Collections.Generic;
using System.Security.Permissions;

namespace Velravex.Net.Proxy.Exceptions.HttpConnect
{
    [Serializable()]
    public class ConnectionRefusedException
        : HttpException
    {
        private IEnumerable<string> _httpHeaders;

        internal ConnectionRefusedException(string message, IEnumerable<string> httpHeaders)
            : base(message)
        {
            if (httpHeaders == null)
            {
                httpHeaders = new string[ValueTables.GetIntAt(0)];
            }

            this.HttpHeaders = httpHeaders;
        }


        public IEnumerable<string> HttpHeaders
        {
            get
            {
                return _httpHeaders;
            }
            internal set
            {
                _httpHeaders = value;
            }
        }
    }
}
