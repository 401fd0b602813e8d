/*
 * Runs SOCKS4 connect, bind and accept operations against a ScriptedPeer that checks the request
 * bytes and answers with chosen replies. StartConnect, StartBind and StartAccept each build an
 * operation, the first two on a freshly bound socket, and call Run. Each test then ends the
 * operation through ScriptedPeer.End with the matching end method. An accept is built on the
 * socket of a finished bind, so it reads the proxy's second reply on the same connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Velravex.Net.Proxy.Exceptions.Socks4;
using Velravex.Net.Proxy.Socks4;
using Xunit;

namespace Velravex.Net.Proxy.Tests
{
    /// <summary>
    /// SOCKS4 jobs, through the operations Socks4Client creates, against a scripted proxy.
    /// </summary>
    public class Socks4Tests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        static readonly IPEndPoint Target = new IPEndPoint(IPAddress.Parse("127.0.0.2"), 8080);
        /// <summary>
        /// A SOCKS4 reply: a zero version byte, code 90 for granted, port 0x10E1 (16 * 256 + 225 =
        /// 4321) and address 127.0.0.9.
        /// </summary>
        static readonly byte[] Granted = { 0, 90, 0x10, 0xE1, 127, 0, 0, 9 };

        static Socks4Request<ProxiedSocketBase> StartConnect(IPEndPoint proxy, IPEndPoint target)
        {
            Socket socket = ScriptedPeer.BoundSocket();
            var operation = new Socks4Request<ProxiedSocketBase>(new ProxiedSocketBase(socket), socket, target, "user", proxy, Timeout, Timeout, Timeout, null, null);
            operation.Run();
            return operation;
        }

        static Socks4BindRequest<Socks4ListeningSocket> StartBind(IPEndPoint proxy)
        {
            Socket socket = ScriptedPeer.BoundSocket();
            var operation = new Socks4BindRequest<Socks4ListeningSocket>(new Socks4ListeningSocket(socket), new IPEndPoint(IPAddress.Any, 0), socket, "user", proxy, Timeout, Timeout, Timeout, null, null);
            operation.Run();
            return operation;
        }

        static Socks4AcceptOperation<Socks4AcceptedSocket> StartAccept(ISocks4ListeningSocket listening)
        {
            var operation = new Socks4AcceptOperation<Socks4AcceptedSocket>(new Socks4AcceptedSocket(listening.Socket), listening, Timeout, null, null);
            operation.Run();
            return operation;
        }

        /// <summary>
        /// Checks a request in SOCKS4 layout: version 4 and the command, then two port bytes and
        /// four address bytes, then the user id "user" ended by a zero byte.
        /// </summary>
        static void Request(Socket peer, byte command, params byte[] portAndAddress)
        {
            ScriptedPeer.Expect(peer, 4, command);
            ScriptedPeer.Expect(peer, portAndAddress);
            ScriptedPeer.Expect(peer, (byte)'u', (byte)'s', (byte)'e', (byte)'r', 0);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Connects(bool tcpClientForm)
        {
            using (var peer = new ScriptedPeer(s =>
            {
                // Command 1 is connect. 0x1F 0x90 is Target's port in big-endian order (31 * 256 +
                // 144 = 8080), followed by Target's address 127.0.0.2.
                Request(s, 1, 0x1F, 0x90, 127, 0, 0, 2);
                s.Send(Granted);
                ScriptedPeer.PeerSide(s);
            }))
            {
                IProxiedSocket connected;
                if (tcpClientForm)
                {
                    // In the TcpClient form the result must wrap the very TcpClient that was
                    // passed in, which Assert.Same checks below.
                    var tcpClient = new TcpClient(new IPEndPoint(IPAddress.Any, 0));
                    var operation = new Socks4Request<ProxiedTcpClient>(new ProxiedTcpClient(tcpClient), tcpClient.Client, Target, "user", peer.EndPoint, Timeout, Timeout, Timeout, null, null);
                    operation.Run();
                    connected = ScriptedPeer.End(operation, AsyncOperation<ProxiedTcpClient>.EndResult);
                    Assert.Same(tcpClient, ((IProxiedTcpClient)connected).TcpClient);
                }
                else
                {
                    connected = ScriptedPeer.End(StartConnect(peer.EndPoint, Target), AsyncOperation<ProxiedSocketBase>.EndResult);
                }
                ScriptedPeer.ClientSide(connected.Socket);
                peer.Done();
            }
        }

        [Fact]
        public void BindsThenAccepts()
        {
            using (var peer = new ScriptedPeer(s =>
            {
                // Command 2 is bind. Port and address are all zero because StartBind asks for
                // IPAddress.Any port 0.
                Request(s, 2, 0, 0, 0, 0, 0, 0);
                s.Send(new byte[] { 0, 90, 0x13, 0x88, 0, 0, 0, 0 });
                s.Send(new byte[] { 0, 90, 0x13, 0x89, 127, 0, 0, 8 });
                ScriptedPeer.PeerSide(s);
            }))
            {
                // A bind ends through HostConnectOperation.GetOperationResult, while connect and
                // accept end through AsyncOperation.EndResult.
                ISocks4ListeningSocket listening = ScriptedPeer.End(StartBind(peer.EndPoint), HostConnectOperation<Socks4ListeningSocket>.GetOperationResult);
                // An all-zero address stands for the proxy's own; the bound port is the reply's.
                Assert.Equal(new IPEndPoint(peer.EndPoint.Address, 5000), listening.ListeningEndPoint);
                // ServerIPEndPoint is the proxy end point the socket connected to, so here it
                // equals the peer's own end point.
                Assert.Equal(peer.EndPoint, listening.ServerIPEndPoint);

                ISocks4AcceptedSocket accepted = ScriptedPeer.End(StartAccept(listening), AsyncOperation<Socks4AcceptedSocket>.EndResult);
                Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.8"), 5001), accepted.RemoteEndPoint);
                // StartAccept builds the accepted socket on listening.Socket, so data after the
                // accept reply flows over the bind's connection, and OriginatingSocket points back
                // to that listening socket.
                Assert.Same(listening, accepted.OriginatingSocket);
                ScriptedPeer.ClientSide(accepted.Socket);
                peer.Done();
            }
        }

        [Theory]
        [InlineData(false, 91, typeof(RequestRejectedOrFailedException))]
        [InlineData(false, 92, typeof(IdentdConnectionException))]
        [InlineData(false, 93, typeof(IdentdAuthenticationException))]
        [InlineData(false, 94, typeof(Socks4Exception))]
        [InlineData(true, 91, typeof(RequestRejectedOrFailedException))]
        [InlineData(true, 92, typeof(IdentdConnectionException))]
        [InlineData(true, 93, typeof(IdentdAuthenticationException))]
        [InlineData(true, 94, typeof(Socks4Exception))]
        public void ReplyCodesMapToTheirExceptions(bool accept, byte code, Type expected)
        {
            using (var peer = new ScriptedPeer(s =>
            {
                // Thirteen bytes is a whole request: 2 header bytes, 2 port bytes, 4 address
                // bytes, and 5 bytes for "user" with its zero terminator. Connect and bind
                // requests have the same length here.
                ScriptedPeer.Read(s, 13);
                // In the accept case a granted reply first completes the bind, so the failing code
                // comes in the second reply, which is the one the accept reads.
                if (accept)
                    s.Send(Granted);
                s.Send(new byte[] { 0, code, 0, 0, 0, 0, 0, 0 });
            }))
            {
                Exception failure;
                if (accept)
                {
                    var listening = ScriptedPeer.End(StartBind(peer.EndPoint), HostConnectOperation<Socks4ListeningSocket>.GetOperationResult);
                    failure = Assert.ThrowsAny<Exception>(() => ScriptedPeer.End(StartAccept(listening), AsyncOperation<Socks4AcceptedSocket>.EndResult));
                }
                else
                {
                    failure = Assert.ThrowsAny<Exception>(() => ScriptedPeer.End(StartConnect(peer.EndPoint, Target), AsyncOperation<ProxiedSocketBase>.EndResult));
                }
                // Codes 91 to 93 each map to their own exception, and 94 falls back to the base
                // Socks4Exception, both for connect and for accept.
                Assert.IsType(expected, failure);
                // A '{' left in the message would show a format placeholder that was never filled
                // in.
                Assert.DoesNotContain("{", failure.Message);
                peer.Done();
            }
        }

        [Fact]
        public void ANonIPv4TargetIsRefused()
        {
            // The IPv6 target is rejected synchronously, from the constructor or Run rather than
            // through End, so the proxy on port 1 is never reached.
            Assert.Throws<ArgumentException>(() => StartConnect(new IPEndPoint(IPAddress.Loopback, 1), new IPEndPoint(IPAddress.IPv6Loopback, 80)));
        }
    }
}
