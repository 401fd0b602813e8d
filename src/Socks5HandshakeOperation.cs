/*
 * Reads the address part of a SOCKS5 reply from the socket in two asynchronous receives and builds
 * an EndPoint from it. Start asks for two bytes: the address type and the byte after it.
 * OnHeaderReceived uses them to work out how many bytes are left and asks for those.
 * OnAddressReceived then splits off the port and builds the matching EndPoint subclass. The
 * address type and the address bytes are kept in fields between the two callbacks, and any
 * exception ends the operation with that error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Velravex.Net.Proxy.Socks5;

using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

/// <summary>Asynchronously reads an address type, an address and a port from a SOCKS5 reply.</summary>
internal class Socks5HandshakeOperation : AsyncOperation<EndPoint>
{
	private readonly Socket socket;
	private readonly CacheOwner cacheOwner;
	/// <summary>
	/// This is set by OnHeaderReceived and read again by OnAddressReceived to choose the EndPoint
	/// type.
	/// </summary>
	private int addressType;
	/// <summary>
	/// For IP addresses this holds the first address byte from the header, and the rest of the
	/// address is appended later; for domain names it holds only the name.
	/// </summary>
	private readonly List<byte> addressBytes;

	public Socks5HandshakeOperation(Socket socket, CacheOwner cacheOwner, AsyncCallback callback, object state) : base(callback, state)
	{
		this.socket = socket;
		this.cacheOwner = cacheOwner;
		this.addressBytes = new List<byte>();
	}

	internal void Start()
	{
		try
		{
			new SocketReceiver(this.socket, 2, TimeSpan.FromSeconds(ValueTables.GetDoubleAt(2)), this.cacheOwner, OnHeaderReceived, this).Drain();
		}
		catch (Exception e)
		{
			this.Complete(true, e);
		}
	}

	private static void OnHeaderReceived(IAsyncResult asyncResult)
	{
		var operation = (Socks5HandshakeOperation) asyncResult.AsyncState;
		try
		{
			var header = new List<byte>(AsyncOperation<IEnumerable<byte>>.EndResult(asyncResult));
			operation.addressType = header[0];

			int remaining;
			switch (operation.addressType)
			{
				case 0x01: // IPv4: the remaining address bytes and the port
					operation.addressBytes.Add(header[1]);
					// Three more IPv4 address bytes plus two port bytes: 1 + 3 = 4 address bytes
					// in all.
					remaining = 5;
					break;
				case 0x03: // domain name: the length is followed by the name and the port
					// header[1] is the name length, so a name of 11 bytes leaves 11 + 2 = 13 bytes
					// to read, including the port.
					remaining = header[1] + 2;
					break;
				case 0x04: // IPv6: the remaining address bytes and the port
					operation.addressBytes.Add(header[1]);
					// Fifteen more IPv6 address bytes plus two port bytes, giving 16 address bytes
					// in all.
					remaining = 17;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			new SocketReceiver(operation.socket, remaining, TimeSpan.FromSeconds(ValueTables.GetDoubleAt(2)), operation.cacheOwner, OnAddressReceived, operation).Drain();
		}
		catch (Exception e)
		{
			operation.Complete(operation.CompletedSynchronously, e);
		}
	}

	private static void OnAddressReceived(IAsyncResult asyncResult)
	{
		var operation = (Socks5HandshakeOperation) asyncResult.AsyncState;
		try
		{
			var data = new List<byte>(AsyncOperation<IEnumerable<byte>>.EndResult(asyncResult));
			// The last two bytes are always the port, and everything before them belongs to the
			// address.
			List<byte> address = data.GetRange(0, data.Count - 2);
			byte[] port = data.GetRange(address.Count, 2).ToArray();
			operation.addressBytes.AddRange(address);

			EndPoint endPoint;
			switch (operation.addressType)
			{
				case 0x01:
					var ipv4EndPoint = new IPv4EndPoint();
					ipv4EndPoint.Address = new IPAddress(operation.addressBytes.ToArray());
					endPoint = ipv4EndPoint;
					break;
				case 0x03:
					var domainNameEndPoint = new DomainNameEndPoint();
					domainNameEndPoint.DomainName = Encoding.ASCII.GetString(operation.addressBytes.ToArray());
					endPoint = domainNameEndPoint;
					break;
				case 0x04:
					var ipv6EndPoint = new IPv6EndPoint();
					ipv6EndPoint.Address = new IPAddress(operation.addressBytes.ToArray());
					endPoint = ipv6EndPoint;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// The port arrives in big-endian order: bytes 0x1F and 0x90 give 0x1F90, which is
			// 8080.
			endPoint.Port = port[0] << 8 | port[1];
			operation.Complete(endPoint, asyncResult.CompletedSynchronously);
		}
		catch (Exception e)
		{
			operation.Complete(operation.CompletedSynchronously, e);
		}
	}
}
