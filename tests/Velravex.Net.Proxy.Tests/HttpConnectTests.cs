/*
 * Drives HttpConnectOperation and SocketReader directly, against a scripted peer or a port nothing
 * listens on, and checks how they decode or fail. Each test starts the operation and then calls
 * ScriptedPeer.End, which waits up to ten seconds on the wait handle before calling the end
 * method, so a stuck operation fails the test instead of blocking it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Velravex.Net.Proxy.Exceptions.HttpConnect;
using Velravex.Net.Proxy.HttpConnect;
using Xunit;

namespace Velravex.Net.Proxy.Tests
{
    /// <summary>
    /// HTTP CONNECT, through the operations HttpConnectClient creates. The request and reply texts
    /// come from the ResourceStringLoader stand-in, so only the paths that need no real text are
    /// tested.
    /// </summary>
    public class HttpConnectTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        static readonly IPEndPoint Target = new IPEndPoint(IPAddress.Parse("127.0.0.2"), 8080);

        [Fact]
        public void AProxyThatClosesBeforeACompleteReplyFails()
        {
            // The peer reads the request and answers with just four bytes before shutting down, so
            // no complete reply line ever arrives and End must raise HttpException instead of
            // returning a socket.
            using (var peer = new ScriptedPeer(s =>
            {
                Assert.True(s.Receive(new byte[1024]) > 0);
                s.Send(new byte[] { (byte)'H', (byte)'T', (byte)'T', (byte)'P' });
                s.Shutdown(SocketShutdown.Both);
            }))
            {
                Socket socket = ScriptedPeer.BoundSocket();
                var operation = new HttpConnectOperation<HttpProxiedSocket>(new HttpProxiedSocket(socket), socket, Target, new HttpBasicAuthentication("user", "pw"), peer.EndPoint, Timeout, Timeout, Timeout, null, null);
                operation.Start();
                Assert.IsType<HttpException>(Assert.ThrowsAny<Exception>(() => ScriptedPeer.End(operation, AsyncOperation<HttpProxiedSocket>.EndResult)));
                peer.Done();
            }
        }

        [Fact]
        public void AReplyLineKeepsACharacterSplitAcrossReceives()
        {
            using (var peer = new ScriptedPeer(s =>
            {
                // The bytes C3 A9 are é in UTF-8. Sending the first byte alone and pausing 300 ms
                // splits the character across two receives, so the line reads "é" only if the
                // partial byte is carried over into the next decode.
                s.Send(new byte[] { 0xC3 });
                System.Threading.Thread.Sleep(300);
                s.Send(new byte[] { 0xA9, (byte)'\r', (byte)'\n' });
            }))
            using (var client = new TcpClient())
            {
                client.Connect(peer.EndPoint);
                var reader = new SocketReader(client.Client, System.Text.Encoding.UTF8, null, new FlagHolder(), null, null);
                reader.StartReceive();
                Assert.Equal("\u00E9", ScriptedPeer.End(reader, AsyncOperation<BufferedTextWriter>.EndResult).Label);
                peer.Done();
            }
        }

        [Fact]
        public void AProxyPortThatRefusesEndsInTheSocketError()
        {
            // Starting and then stopping a listener on port 0 yields a loopback port that nothing
            // listens on any more, so the connect to it is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = (IPEndPoint)listener.LocalEndpoint;
            listener.Stop();

            var tcpClient = new TcpClient(new IPEndPoint(IPAddress.Any, 0));
            var operation = new HttpConnectOperation<HttpProxiedTcpClient>(new HttpProxiedTcpClient(tcpClient), tcpClient.Client, Target, null, closedPort, Timeout, Timeout, Timeout, null, null);
            operation.Start();
            // The refusal reaches End as the plain SocketException with ConnectionRefused, not
            // wrapped in an HttpException.
            var error = Assert.IsType<SocketException>(Assert.ThrowsAny<Exception>(() => ScriptedPeer.End(operation, AsyncOperation<HttpProxiedTcpClient>.EndResult)));
            Assert.Equal(SocketError.ConnectionRefused, error.SocketErrorCode);
        }
    }
}
