using System;
using System.Net;
using System.Text;

/// <summary>
/// Encapsulates the functionality needed to encode addresses and ports as bytes.
/// </summary>
internal static class AddressEncoder
{
	/// <summary>
	/// Gets the byte representation of an <see cref="IPAddress"/>.
	/// </summary>
	/// <param name="ipAddress">The ipAddress.</param>
	/// <returns>The unsigned byte representation.</returns>
	internal static byte[] ToAddressBytes(IPAddress ipAddress)
	{
		return ipAddress.GetAddressBytes();
	}

	/// <summary>
	/// Gets the byte representation of an <see cref="IPAddress"/>.
	/// </summary>
	/// <param name="ipAddress">The ipAddress.</param>
	/// <returns>The unsigned byte representation.</returns>
	internal static byte[] GetAddressBytes(IPAddress ipAddress)
	{
		return ipAddress.GetAddressBytes();
	}

	/// <summary>
	/// Gets the representation of a domain name.
	/// </summary>
	/// <param name="domainName">The domain name.</param>
	/// <returns>A byte array containing the domain name with length in front.</returns>
	internal static byte[] ToDomainNameBytes(string domainName)
	{
		// Converts an internationalized name to its ASCII form first, since only ASCII bytes go on
		// the wire.
		var idn = new System.Globalization.IdnMapping();
		var asciiNameAddress = idn.GetAscii(domainName);

		var asciiBytes = Encoding.ASCII.GetBytes(asciiNameAddress);

		// The length must fit in the single prefix byte, so 255 bytes is the maximum.
		if (asciiBytes.Length > 255)
		{
			throw new ArgumentOutOfRangeException("domainName");
		}

		// A DNS name is prefixed by its length...
		var dnsNameBytes = new byte[asciiBytes.Length + 1];

		// The name starts at offset 1, leaving index 0 for the length; "example.com" becomes 11
		// then its 11 bytes.
		Buffer.BlockCopy(asciiBytes, 0, dnsNameBytes, 1, asciiBytes.Length);
		dnsNameBytes[0] = (byte) asciiBytes.Length;

		return dnsNameBytes;
	}

	/// <summary>
	/// Gets the big endian bytes representation of a port.
	/// </summary>
	/// <param name="port">The port.</param>
	/// <returns>The big endian byte representation.</returns>
	internal static byte[] ToPortBytes(int port)
	{
		var bytes = new byte[2];
		// Big endian: 8080 gives 0x1F then 0x90; ports above 65535 or below zero are not checked
		// and get truncated.
		bytes[1] = (byte) (port % 256);
		bytes[0] = (byte) (port / 256);
		return bytes;
	}
}
