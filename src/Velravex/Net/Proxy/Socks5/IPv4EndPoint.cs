using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Velravex.Net.Proxy.Socks5
{
	/// <summary>Encapsulates the IPv4 <see cref="EndPoint"/>.</summary>
	public class IPv4EndPoint : EndPoint
	{
		private IPAddress address;

		/// <summary>Creates a new instance with IPAddress.Any as default address.</summary>
		public IPv4EndPoint()
		{
			Address = IPAddress.Any;
		}

		/// <summary>Gets or sets the address for this <see cref="IPv4EndPoint"/>.</summary>
		public IPAddress Address
		{
			get { return address; }
			set { address = value; }
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}", Address, Port);
		}

		/// <summary>
		/// Writes type 0x01, four address bytes and the big-endian port; an IPv6 Address would
		/// still be written with 16 bytes.
		/// </summary>
		internal override void WriteTo(BinaryWriter binaryWriter)
		{
			// write the type
			binaryWriter.Write((byte) 0x01);

			// write the address
			binaryWriter.Write(AddressEncoder.ToAddressBytes(Address));

			// write the port
			binaryWriter.Write(AddressEncoder.ToPortBytes(Port));
		}
	}
}
