/*
 * Checks that every client constructor throws LicenseException when no valid licence is present,
 * and that SetLicenseKey rejects malformed keys with ArgumentException.
 */
using System;
using System.Net;
using Velravex.Net.Proxy;
using Xunit;

namespace Velravex.Net.Proxy.Tests
{
    public class LicenceGateTests
    {
        static readonly IPEndPoint Proxy = new IPEndPoint(IPAddress.Loopback, 1);

        [Fact]
        public void EveryClientRefusesToStartWithoutAValidLicence()
        {
            // Port 1 is never contacted, because the throw comes from the constructor itself.
            Assert.Throws<Exceptions.LicenseException>(() => new Socks4Client(Proxy));
            Assert.Throws<Exceptions.LicenseException>(() => new Socks5Client(Proxy));
            Assert.Throws<Exceptions.LicenseException>(() => new HttpConnectClient(Proxy));
        }

        [Fact]
        public void AMalformedKeyIsABadArgument()
        {
            Assert.Throws<ArgumentException>(() => LicensingManager.SetLicenseKey("not base64!"));
            Assert.Throws<ArgumentException>(() => LicensingManager.SetLicenseKey(Convert.ToBase64String(new byte[52])));
        }
    }
}
