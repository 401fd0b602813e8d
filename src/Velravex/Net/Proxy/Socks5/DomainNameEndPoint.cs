using System.IO;

namespace Velravex.Net.Proxy.Socks5
{
	/// <summary>Encapsulates the Domain Name <see cref="EndPoint"/>.</summary>
	public class DomainNameEndPoint : EndPoint
	{
		private string domainName;

		/// <summary>Gets or sets the domain name for this <see cref="DomainNameEndPoint"/>.</summary>
		public string DomainName
		{
			get { return domainName; }
			set { domainName = value; }
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}", DomainName, Port);
		}

		/// <summary>
		/// Writes type 0x03, then the length-prefixed ASCII name, then the big-endian port.
		/// </summary>
		internal override void WriteTo(BinaryWriter binaryWriter)
		{
			// write the type
			binaryWriter.Write((byte) 0x03);

			// write the address
			binaryWriter.Write(AddressEncoder.ToDomainNameBytes(DomainName));

			// write the port
			binaryWriter.Write(AddressEncoder.ToPortBytes(Port));
		}
	}
}
