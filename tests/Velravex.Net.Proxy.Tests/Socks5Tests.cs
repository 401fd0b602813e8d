/*
 * Runs SOCKS5 connect, bind and accept operations against a ScriptedPeer that plays the proxy byte
 * by byte. The helpers build each operation on a freshly bound socket, using anonymous
 * authentication unless other methods are given, and end it the way Socks5Client does. The tests
 * cover the IPv4, IPv6 and domain address types, username-and-password and GSSAPI method
 * negotiation, the mapping of reply statuses to exceptions, receive timeouts, cancellation of a
 * pending accept, replies arriving in pieces, and a proxy that closes part way through a reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Velravex.Net.Proxy.Exceptions;
using Velravex.Net.Proxy.Exceptions.Socks5;
using Velravex.Net.Proxy.Socks5;
using Xunit;
using EndPoint = Velravex.Net.Proxy.Socks5.EndPoint;

namespace Velravex.Net.Proxy.Tests
{
    /// <summary>
    /// SOCKS5 jobs, through the operations Socks5Client creates, against a scripted proxy that
    /// checks the client's bytes against RFC 1928/1929.
    /// </summary>
    public class Socks5Tests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        static readonly IPEndPoint Target = new IPEndPoint(IPAddress.Parse("127.0.0.2"), 8080);
        /// <summary>
        /// Target as it appears in a request: the four address bytes, then port 8080 as 0x1F 0x90
        /// (31 * 256 + 144).
        /// </summary>
        static readonly byte[] TargetBytes = { 127, 0, 0, 2, 0x1F, 0x90 };
        static readonly byte[] BoundReply = { 5, 0, 0, 1, 127, 0, 0, 9, 0x10, 0xE1 };

        static Socks5ConnectOperation<ProxiedSocket> StartConnect(IPEndPoint proxy, EndPoint target, TimeSpan receiveTimeout, params AuthenticationMethod[] methods)
        {
            Socket socket = ScriptedPeer.BoundSocket();
            // An empty methods array falls back to anonymous authentication alone, so the greeting
            // offers only method 0, which is the default that Greeting expects.
            var operation = new Socks5ConnectOperation<ProxiedSocket>(new ProxiedSocket(socket), socket, target,
                methods.Length == 0 ? new AuthenticationMethod[] { new AnonymousAuthentication() } : methods,
                proxy, Timeout, Timeout, receiveTimeout, null, null);
            operation.Run();
            return operation;
        }

        /// <summary>As Socks5Client.EndConnect.</summary>
        static ISocks5ProxiedSocket EndConnect(IAsyncResult operation)
        {
            return ScriptedPeer.End(operation, result =>
            {
                // The check relies on IProxyRequest being covariant: a request for the concrete
                // ProxiedSocket also counts as one for IProxiedSocket.
                Assert.True(result is IProxyRequest<IProxiedSocket>);
                return (ISocks5ProxiedSocket)AsyncOperation<ProxiedSocket>.EndResult(result);
            });
        }

        static Socks5BindOperation<ListeningSocket> StartBind(IPEndPoint proxy)
        {
            Socket socket = ScriptedPeer.BoundSocket();
            var operation = new Socks5BindOperation<ListeningSocket>(new ListeningSocket(socket), new IPv4EndPoint(), socket,
                new AuthenticationMethod[] { new AnonymousAuthentication() }, proxy, Timeout, Timeout, Timeout, null, null);
            operation.Run();
            return operation;
        }

        static Socks5AcceptOperation<AcceptedSocket> StartAccept(ISocks5ListeningSocket listening, TimeSpan? timeout)
        {
            // The timeout may be null. CancelEndsAPendingAccept passes null so the accept stays
            // pending until it is cancelled.
            var operation = new Socks5AcceptOperation<AcceptedSocket>(new AcceptedSocket(listening.Socket), listening, timeout, null, null);
            operation.Run();
            return operation;
        }

        /// <summary>
        /// Expects a greeting of version 5, one method and the offered method code, then answers
        /// with version 5 and the chosen method. The defaults of 0 mean no authentication.
        /// </summary>
        static void Greeting(Socket peer, byte offered = 0, byte chosen = 0)
        {
            ScriptedPeer.Expect(peer, 5, 1, offered);
            peer.Send(new byte[] { 5, chosen });
        }

        static void ConnectRequest(Socket peer)
        {
            // A connect request header: version 5, command 1, reserved 0 and address type 1 for
            // IPv4, followed by TargetBytes.
            ScriptedPeer.Expect(peer, 5, 1, 0, 1);
            ScriptedPeer.Expect(peer, TargetBytes);
        }

        /// <summary>
        /// Returns the exception raised while ending the operation, so callers can assert its exact
        /// type.
        /// </summary>
        static Exception Failure(IAsyncResult operation, Func<IAsyncResult, object> end)
        {
            return Assert.ThrowsAny<Exception>(() => ScriptedPeer.End(operation, end));
        }

        [Fact]
        public void ConnectsWithoutAuthenticationToAnIPv4Target()
        {
            using (var peer = new ScriptedPeer(s =>
            {
                Greeting(s);
                ConnectRequest(s);
                s.Send(BoundReply);
                ScriptedPeer.PeerSide(s);
            }))
            {
                ISocks5ProxiedSocket connected = EndConnect(StartConnect(peer.EndPoint, EndPoint.FromIPEndPoint(Target), Timeout));
                var remote = Assert.IsType<IPv4EndPoint>(connected.RemoteEndPoint);
                Assert.Equal(IPAddress.Parse("127.0.0.9"), remote.Address);
                Assert.Equal(4321, remote.Port);
                ScriptedPeer.ClientSide(connected.Socket);
                peer.Done();
            }
        }

        [Fact]
        public void WritesAndReadsDomainNameAndIPv6EndPoints()
        {
            byte[] ipv6 = IPAddress.IPv6Loopback.GetAddressBytes();
            using (var peer = new ScriptedPeer(s =>
            {
                Greeting(s);
                // A domain-name target goes out as type 3, a length byte of 9 for "localhost", the
                // ASCII name, and then port 80 as the bytes 0 and 80.
                ScriptedPeer.Expect(s, 5, 1, 0, 3, 9);
                ScriptedPeer.Expect(s, Encoding.ASCII.GetBytes("localhost"));
                ScriptedPeer.Expect(s, 0, 80);
                // The reply uses type 4, so the client must read 16 address bytes and then 2 port
                // bytes, giving [::1] with port 81.
                s.Send(new byte[] { 5, 0, 0, 4 });
                s.Send(ipv6);
                s.Send(new byte[] { 0, 81 });
            }))
            {
                var target = new DomainNameEndPoint { DomainName = "localhost", Port = 80 };
                var remote = Assert.IsType<IPv6EndPoint>(EndConnect(StartConnect(peer.EndPoint, target, Timeout)).RemoteEndPoint);
                Assert.Equal(IPAddress.IPv6Loopback, remote.Address);
                Assert.Equal(81, remote.Port);
                peer.Done();
            }
            using (var peer = new ScriptedPeer(s =>
            {
                Greeting(s);
                // An IPv6 target goes out as type 4, the 16 bytes of ::1, and then port 82.
                ScriptedPeer.Expect(s, 5, 1, 0, 4);
                ScriptedPeer.Expect(s, ipv6);
                ScriptedPeer.Expect(s, 0, 82);
                // A domain-name reply: type 3, length 4, the name "peer", and port 83. The client
                // must read the length byte first to know how many name bytes follow.
                s.Send(new byte[] { 5, 0, 0, 3, 4 });
                s.Send(Encoding.ASCII.GetBytes("peer"));
                s.Send(new byte[] { 0, 83 });
            }))
            {
                var target = new IPv6EndPoint { Address = IPAddress.IPv6Loopback, Port = 82 };
                var remote = Assert.IsType<DomainNameEndPoint>(EndConnect(StartConnect(peer.EndPoint, target, Timeout)).RemoteEndPoint);
                Assert.Equal("peer", remote.DomainName);
                Assert.Equal(83, remote.Port);
                peer.Done();
            }
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void AuthenticatesWithUsernameAndPassword(byte status, bool accepted)
        {
            using (var peer = new ScriptedPeer(s =>
            {
                // The client offers method 2, username and password, and the peer chooses it,
                // which leads into the RFC 1929 subnegotiation.
                Greeting(s, 2, 2);
                // The RFC 1929 request: version 1, then the length 4 and "user", then the length 2
                // and "pw".
                ScriptedPeer.Expect(s, 1, 4, (byte)'u', (byte)'s', (byte)'e', (byte)'r', 2, (byte)'p', (byte)'w');
                // Status 0 accepts the credentials and the connect goes on. Status 1 must end the
                // operation in Socks5Exception, so the peer stops there.
                s.Send(new byte[] { 1, status });
                if (!accepted) return;
                ConnectRequest(s);
                s.Send(BoundReply);
            }))
            {
                var operation = StartConnect(peer.EndPoint, EndPoint.FromIPEndPoint(Target), Timeout, new ClearTextAuthentication("user", "pw"));
                if (accepted)
                    Assert.NotNull(EndConnect(operation).RemoteEndPoint);
                else
                    Assert.IsType<Socks5Exception>(Failure(operation, EndConnect));
                peer.Done();
            }
        }

        [Fact]
        public void GssapiIsOfferedAndFailsWithoutNegotiateSupport()
        {
            using (var peer = new ScriptedPeer(s =>
            {
                // Method 1 is GSSAPI. The peer chooses it and then tries to read one byte,
                // ignoring a SocketException, because the client may fail and close without
                // sending anything.
                Greeting(s, 1, 1);
                try { ScriptedPeer.Read(s, 1); } catch (SocketException) { }
            }))
            {
                var operation = StartConnect(peer.EndPoint, EndPoint.FromIPEndPoint(Target), Timeout, new GssapiAuthentication("user", "pw"));
                // Without Negotiate support the GSSAPI method ends in Socks5Exception. The peer is
                // not awaited here.
                Assert.IsType<Socks5Exception>(Failure(operation, EndConnect));
            }
        }

        [Fact]
        public void BindsThenAccepts()
        {
            using (var peer = new ScriptedPeer(s =>
            {
                Greeting(s);
                // The bind request: version 5, command 2, reserved 0, type 1, and then an all-zero
                // address and port.
                ScriptedPeer.Expect(s, 5, 2, 0, 1, 0, 0, 0, 0, 0, 0);
                s.Send(new byte[] { 5, 0, 0, 1, 127, 0, 0, 7, 0x13, 0x88 });
                s.Send(new byte[] { 5, 0, 0, 1, 127, 0, 0, 8, 0x13, 0x89 });
                ScriptedPeer.PeerSide(s);
            }))
            {
                var bind = StartBind(peer.EndPoint);
                ISocks5ListeningSocket listening = ScriptedPeer.End(bind, Socks5ClientOperation<ListeningSocket>.GetOperationResult);
                // Here the reply carries a nonzero address, and the listening end point is that
                // address as given together with the reply's port.
                Assert.Equal("127.0.0.7:5000", listening.ListeningEndPoint.ToString());
                Assert.Equal(peer.EndPoint, listening.ServerIPEndPoint);

                ISocks5AcceptedSocket accepted = ScriptedPeer.End(StartAccept(listening, Timeout), AsyncOperation<AcceptedSocket>.EndResult);
                Assert.Equal("127.0.0.8:5001", accepted.RemoteEndPoint.ToString());
                // The accepted socket is built on listening.Socket and records the listening
                // socket it came through.
                Assert.Same(listening, accepted.OriginatingSocket);
                ScriptedPeer.ClientSide(accepted.Socket);
                peer.Done();
            }
        }

        [Theory]
        [InlineData(0xFF)]
        [InlineData(0x02)]
        public void AMethodSelectionThatRefusesOrWasNeverOfferedFails(byte chosen)
        {
            // 0xFF is the "no acceptable methods" answer, and 0x02 is a method the client never
            // offered. Both end in CommunicationException.
            using (var peer = new ScriptedPeer(s => Greeting(s, 0, chosen)))
            {
                Assert.IsType<CommunicationException>(Failure(StartConnect(peer.EndPoint, EndPoint.FromIPEndPoint(Target), Timeout), EndConnect));
                peer.Done();
            }
        }

        [Theory]
        [InlineData("connect", 1, typeof(GeneralFailureException))]
        [InlineData("connect", 2, typeof(NotAllowedByRulesetException))]
        [InlineData("connect", 3, typeof(NetworkUnreacheableException))]
        [InlineData("connect", 4, typeof(HostUnreacheableException))]
        [InlineData("connect", 5, typeof(ConnectionRefusedByDestinationHostException))]
        [InlineData("connect", 6, typeof(TtlExpiredException))]
        [InlineData("connect", 7, typeof(CommandNotSupportedException))]
        [InlineData("connect", 8, typeof(AddressTypeNotSupportedException))]
        [InlineData("connect", 9, typeof(Socks5Exception))]
        [InlineData("bind", 1, typeof(GeneralFailureException))]
        [InlineData("bind", 2, typeof(NotAllowedByRulesetException))]
        [InlineData("bind", 3, typeof(NetworkUnreacheableException))]
        [InlineData("bind", 4, typeof(HostUnreacheableException))]
        [InlineData("bind", 5, typeof(Socks5Exception))]
        [InlineData("bind", 6, typeof(TtlExpiredException))]
        [InlineData("bind", 7, typeof(CommandNotSupportedException))]
        [InlineData("bind", 8, typeof(AddressTypeNotSupportedException))]
        [InlineData("accept", 1, typeof(GeneralFailureException))]
        [InlineData("accept", 2, typeof(Socks5Exception))]
        public void ReplyStatusesMapToTheirExceptions(string command, byte status, Type expected)
        {
            using (var peer = new ScriptedPeer(s =>
            {
                Greeting(s);
                // Ten bytes is a full IPv4 request: a 4-byte header, 4 address bytes and 2 port
                // bytes. Connect and bind both send an IPv4 address in this test.
                ScriptedPeer.Read(s, 10);
                if (command == "accept")
                    s.Send(new byte[] { 5, 0, 0, 1, 127, 0, 0, 7, 0x13, 0x88 });
                // The failure reply still carries type 1 with a zero address and port, so it has
                // the full ten-byte length the client reads.
                s.Send(new byte[] { 5, status, 0, 1, 0, 0, 0, 0, 0, 0 });
            }))
            {
                Exception failure;
                if (command == "connect")
                {
                    failure = Failure(StartConnect(peer.EndPoint, EndPoint.FromIPEndPoint(Target), Timeout), EndConnect);
                }
                else
                {
                    var bind = StartBind(peer.EndPoint);
                    if (command == "bind")
                    {
                        failure = Failure(bind, Socks5ClientOperation<ListeningSocket>.GetOperationResult);
                    }
                    else
                    {
                        var listening = ScriptedPeer.End(bind, Socks5ClientOperation<ListeningSocket>.GetOperationResult);
                        failure = Failure(StartAccept(listening, Timeout), AsyncOperation<AcceptedSocket>.EndResult);
                    }
                }
                // The mapping depends on the command. Status 5 maps to
                // ConnectionRefusedByDestinationHostException only for connect and falls back to
                // Socks5Exception for bind. For accept, status 1 maps to GeneralFailureException
                // and status 2 falls back to Socks5Exception.
                Assert.IsType(expected, failure);
                Assert.DoesNotContain("{", failure.Message);
                peer.Done();
            }
        }

        [Fact]
        public void AProxyThatNeverAnswersTimesOut()
        {
            using (var peer = new ScriptedPeer(s =>
            {
                // The peer reads the three-byte greeting and never answers. Its 3000 ms sleep
                // outlasts the one-second receive timeout that StartConnect is given below.
                ScriptedPeer.Read(s, 3);
                Thread.Sleep(3000);
            }))
            {
                var operation = StartConnect(peer.EndPoint, EndPoint.FromIPEndPoint(Target), TimeSpan.FromSeconds(1));
                // The peer is not awaited, because its script is still sleeping when the client
                // gives up.
                Assert.IsType<ReceiveTimeoutException>(Failure(operation, EndConnect));
            }
        }

        [Fact]
        public void CancelEndsAPendingAccept()
        {
            using (var peer = new ScriptedPeer(s =>
            {
                Greeting(s);
                ScriptedPeer.Read(s, 10);
                s.Send(new byte[] { 5, 0, 0, 1, 127, 0, 0, 7, 0x13, 0x88 });
                // The peer answers the bind but never sends a second reply, so the accept can only
                // end by cancellation.
                Thread.Sleep(5000);
            }))
            {
                var listening = ScriptedPeer.End(StartBind(peer.EndPoint), Socks5ClientOperation<ListeningSocket>.GetOperationResult);
                var accept = StartAccept(listening, null);
                // The 200 ms pause gives a wrongly finished accept time to show it, so IsCompleted
                // being false means the accept is still waiting.
                Thread.Sleep(200);
                Assert.False(accept.IsCompleted);
                ((ICancellableOperation)accept).Cancel();
                // A cancelled accept ends in ReceiveTimeoutException, the same type that
                // AProxyThatNeverAnswersTimesOut gets from a real timeout.
                Assert.IsType<ReceiveTimeoutException>(Failure(accept, AsyncOperation<AcceptedSocket>.EndResult));
            }
        }

        [Fact]
        public void AReplyInPiecesIsAssembled()
        {
            using (var peer = new ScriptedPeer(s =>
            {
                Greeting(s);
                ConnectRequest(s);
                // Sending BoundReply one byte at a time with 20 ms gaps forces many separate
                // receives. Port 4321 only comes out if the client joins the pieces.
                foreach (byte b in BoundReply)
                {
                    s.Send(new[] { b });
                    Thread.Sleep(20);
                }
            }))
            {
                Assert.Equal(4321, EndConnect(StartConnect(peer.EndPoint, EndPoint.FromIPEndPoint(Target), Timeout)).RemoteEndPoint.Port);
                peer.Done();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(6)]
        public void AProxyThatClosesInTheMiddleOfAReplyFailsTheHandshake(int sent)
        {
            using (var peer = new ScriptedPeer(s =>
            {
                Greeting(s);
                ConnectRequest(s);
                // Sending 1 byte cuts the reply inside its fixed header, while sending 6 bytes (5,
                // 0, 0, 1, 127, 0) cuts it inside the IPv4 address. Both cases must end in
                // HandshakeException.
                s.Send(BoundReply, sent, SocketFlags.None);
                s.Shutdown(SocketShutdown.Both);
            }))
            {
                Assert.IsType<HandshakeException>(Failure(StartConnect(peer.EndPoint, EndPoint.FromIPEndPoint(Target), Timeout), EndConnect));
                peer.Done();
            }
        }
    }
}
