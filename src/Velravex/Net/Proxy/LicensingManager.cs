/*
 * Stores the decoded license key bytes, which the rest of the library reads through LicenseData
 * and which stay null until a key is set. Each call to SetLicenseKey replaces them. A key that
 * LicenseEncoding rejects is rethrown as ArgumentException with the same message, and the earlier
 * bytes are kept.
 */
using System;
using System.Text;

namespace Velravex.Net.Proxy
{
    [ProductInfo(ProductName = "Velravex ProxyClient for .NET", ProductUrl = "http://vendor.example/proxy-client/.net-component")]
    public static class LicensingManager
    {
        static byte[] _keyBytes;

        internal static byte[] LicenseData
        {
            get
            {
                return _keyBytes;
            }
        }


        public static void SetLicenseKey(string licenseKey)
        {
            try
            {
                _keyBytes = LicenseEncoding.DecodeLicense(typeof(LicensingManager), licenseKey);
            }
            catch (InvalidLicenseKeyException exception)
            {
                throw new ArgumentException(exception.Message, ResourceStringLoader.GetString(35785));
            }
        }
    }
}
