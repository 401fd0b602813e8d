using System.IO;
using System.Net;


namespace Velravex.Net.Proxy.Socks5
{
	/// <summary>Encapsulates the IPv6 <see cref="EndPoint"/>.</summary>
	public class IPv6EndPoint : EndPoint
	{
		private IPAddress address;

		/// <summary>Creates a new instance with IPAddress.IPv6Any as default address.</summary>
		public IPv6EndPoint()
		{
			// Defaults to :: so Address is never null on a new instance.
			Address = IPAddress.IPv6Any;
		}

		/// <summary>Gets or sets the address for this <see cref="IPv6EndPoint"/>.</summary>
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
		/// Writes type 0x04, sixteen address bytes and the big-endian port.
		/// </summary>
		internal override void WriteTo(BinaryWriter binaryWriter)
		{
			// write the type
			binaryWriter.Write((byte) 0x04);

			// write the address
			binaryWriter.Write(AddressEncoder.ToAddressBytes(Address));

			// write the port
			binaryWriter.Write(AddressEncoder.ToPortBytes(Port));
		}
	}
}
