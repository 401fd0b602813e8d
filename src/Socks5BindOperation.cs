using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Velravex.Net.Proxy.Exceptions;
using Velravex.Net.Proxy.Exceptions.Socks5;
using Velravex.Net.Proxy.Resources;
using Velravex.Net.Proxy.Socks5;

using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

/// <summary>
/// Sends a SOCKS5 bind request for the given end point and, once the proxy replies with success,
/// reads the address it bound and hands it to the listening socket.
/// </summary>
internal class Socks5BindOperation<TListeningSocket> : Socks5ClientOperation<TListeningSocket> where TListeningSocket : ISocks5ListeningSocket, IListeningEndPointSetter
{
	private readonly EndPoint endPoint;

	/// <param name="listeningSocket">The listening socket which receives the end point bound by the proxy.</param>
	/// <param name="endPoint">The end point which we want to reach on the other side of the SOCKS5 proxy.</param>
	/// <param name="socket">The socket connected to the proxy.</param>
	/// <param name="authenticationMethodsSupported">A list of authentication methods we support.</param>
	/// <param name="proxyEndPoint">A Socks5 proxy EndPoint.</param>
	/// <param name="receiveTimeout"></param>
	/// <param name="sendTimeout"></param>
	/// <param name="timeout"></param>
	/// <param name="callback"></param>
	/// <param name="state"></param>
	public Socks5BindOperation(TListeningSocket listeningSocket, EndPoint endPoint, Socket socket, AuthenticationMethod[] authenticationMethodsSupported, IPEndPoint proxyEndPoint, TimeSpan receiveTimeout, TimeSpan sendTimeout, TimeSpan timeout, AsyncCallback callback, object state) : base(listeningSocket, socket, authenticationMethodsSupported, proxyEndPoint, receiveTimeout, sendTimeout, timeout, callback, state)
	{
		this.endPoint = endPoint;
	}

	/// <summary>
	/// Generates and sends the bind request over the proxy.
	/// </summary>
	protected override void SendConnectRequest()
	{
		try
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(ms))
				{
					// Request header: version 5, command 2 (bind), then the reserved byte, which
					// must be zero; the address type, address and port follow via WriteTo.
					writer.Write((byte) 0x05);
					writer.Write((byte) 0x02); // bind
					writer.Write((byte) 0x00);

					// Writes into the open BinaryWriter so the bytes are in the stream before
					// ToArray runs.
					endPoint.WriteTo(writer);
				}
				// ToArray is called after the writer is disposed; MemoryStream.ToArray still works
				// on a closed stream.
				this.SendBytes(ms.ToArray());
			}
		}
		catch (Exception e)
		{
			// Any failure while building or sending ends the operation with the exception instead
			// of letting it escape the caller.
			this.Complete(this.CompletedSynchronously, e);
		}
	}

	/// <summary>Process the bind response; on success the end point bound by the proxy is read.</summary>
	/// <param name="reply">The reply.</param>
	/// <param name="data">The received reply data.</param>
	/// <exception cref="NotAllowedByRulesetException"><c>X'02' connection not allowed by ruleset</c></exception>
	/// <exception cref="NetworkUnreacheableException"><c>X'03' Network unreachable</c></exception>
	/// <exception cref="HostUnreacheableException"><c>X'04' Host unreachable</c></exception>
	/// <exception cref="TtlExpiredException"><c>X'06' TTL expired</c></exception>
	/// <exception cref="CommandNotSupportedException"><c>X'07' Command not supported / protocol error</c></exception>
	/// <exception cref="AddressTypeNotSupportedException"><c>X'08' Address type not supported</c></exception>
	/// <exception cref="Socks5Exception"><c>X'05' and X'09' to X'FF'</c></exception>
	/// <exception cref="GeneralFailureException"><c>X'01' general SOCKS server failure</c></exception>
	protected override void OnReply(byte reply, byte[] data)
	{
		switch (reply)
		{
			case 0x00: // succeeded
				// Only a success reply goes on to read the bound address; the operation completes
				// later in OnHandshakeCompleted, not here.
				Socks5Handshake.StartHandshake(this.socket, this, OnHandshakeCompleted, this);
				return;
			case 0x01: // general SOCKS server failure
				throw new GeneralFailureException(string.Format(Strings.GeneralFailureMessage, this.remoteEndPoint));
			case 0x02: // connection not allowed by ruleset
				throw new NotAllowedByRulesetException(string.Format(Strings.NotAllowedByRulesetMessage, this.remoteEndPoint, this.endPoint));
			case 0x03: // network unreacheable
				throw new NetworkUnreacheableException(string.Format(Strings.NetworkUnreachableMessage, this.endPoint));
			case 0x04: // host unreachable
				throw new HostUnreacheableException(string.Format(Strings.HostUnreachableMessage, this.remoteEndPoint, this.endPoint));
			case 0x06: // TTL expired
				throw new TtlExpiredException(string.Format(Strings.TtlExpiredMessage, this.endPoint));
			case 0x07: // command not supported / protocol error
				throw new CommandNotSupportedException(Strings.CommandNotSupportedMessage);
			case 0x08: // address type not supported
				throw new AddressTypeNotSupportedException(string.Format(Strings.AddressTypeNotSupportedMessage, this.endPoint));
			// Code 0x05 and everything from 0x09 up land here; the raw reply byte goes into the
			// message.
			default: // X'05' and X'09' to X'FF' unassigned
				throw new Socks5Exception(string.Format(Strings.UnknownErrorMessage, reply, this.endPoint));
		}
	}

	/// <summary>
	/// Runs as the callback of the address read; the operation object travels as the async state.
	/// </summary>
	private static void OnHandshakeCompleted(IAsyncResult asyncResult)
	{
		var operation = (Socks5BindOperation<TListeningSocket>) asyncResult.AsyncState;
		try
		{
			TListeningSocket listeningSocket = operation.proxiedSocket;
			// The listening socket learns both the address the proxy bound and the proxy's own end
			// point.
			listeningSocket.SetListeningEndPoint(Socks5Handshake.EndHandshake(asyncResult), operation.remoteEndPoint);
			operation.Complete(operation.proxiedSocket, operation.CompletedSynchronously);
		}
		catch (Exception e)
		{
			// A disposed socket, directly or wrapped in an IOException, is reported as a receive
			// timeout.
			if (e is ObjectDisposedException || (e is IOException && e.InnerException is ObjectDisposedException))
			{
				operation.Complete(operation.CompletedSynchronously, new ReceiveTimeoutException(e));
			}
			else if (e is ConnectionException)
			{
				// Connection failures during the address read become HandshakeException so callers
				// can tell them from bind errors.
				operation.Complete(operation.CompletedSynchronously, new HandshakeException(e));
			}
			else
			{
				operation.Complete(operation.CompletedSynchronously, e);
			}
		}
	}
}
