using System;
using System.Net;
using System.Net.Sockets;

namespace Velravex.Net.Proxy.Socks5
{
	/// <summary>
	/// Represents an endpoint used within a SOCKS5 relation.
	/// </summary>
	public abstract class EndPoint
	{
		private int port;

		/// <summary>Initializes a new instance.</summary>
		protected internal EndPoint()
		{
			// A new end point starts with port 0 until a caller sets one.
			Port = 0;
		}

		/// <summary>Gets or sets the port for this <see cref="EndPoint"/>.</summary>
		public int Port
		{
			get { return port; }
			set { port = value; }
		}

		/// <summary>
		/// Only IPv4 and IPv6 addresses map; any other family throws ArgumentException.
		/// </summary>
		internal static EndPoint FromIPEndPoint(IPEndPoint endPoint)
		{
			switch (endPoint.AddressFamily)
			{
				case AddressFamily.InterNetwork:
					return new IPv4EndPoint {Port = endPoint.Port, Address = endPoint.Address};
				case AddressFamily.InterNetworkV6:
					return new IPv6EndPoint {Port = endPoint.Port, Address = endPoint.Address};
			}

			throw new ArgumentException();
		}

		/// <summary>
		/// Each subtype writes its address type byte, address and two port bytes in that order.
		/// </summary>
		internal abstract void WriteTo(System.IO.BinaryWriter binaryWriter);
	}
}
