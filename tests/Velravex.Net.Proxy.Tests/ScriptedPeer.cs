using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Velravex.Net.Proxy.Tests
{
    /// <summary>
    /// A proxy on 127.0.0.1 that accepts one connection and runs a script on it; every read and
    /// wait is bounded, so a broken job fails instead of hanging.
    /// </summary>
    sealed class ScriptedPeer : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Task task;

        public ScriptedPeer(Action<Socket> script)
        {
            listener.Start();
            task = Task.Run(() =>
            {
                using (Socket socket = listener.AcceptSocket())
                {
                    socket.ReceiveTimeout = socket.SendTimeout = (int)Wait.TotalMilliseconds;
                    socket.NoDelay = true;
                    script(socket);
                }
            });
        }

        public IPEndPoint EndPoint
        {
            get { return (IPEndPoint)listener.LocalEndpoint; }
        }

        /// <summary>Rethrows what the script failed with.</summary>
        public void Done()
        {
            Assert.True(task.Wait(Wait), "the scripted peer did not finish");
        }

        public void Dispose()
        {
            listener.Stop();
        }

        public static byte[] Read(Socket socket, int count)
        {
            var bytes = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = socket.Receive(bytes, read, count - read, SocketFlags.None);
                if (n == 0) throw new SocketException((int)SocketError.ConnectionReset);
            }
            return bytes;
        }

        public static void Expect(Socket socket, params byte[] bytes)
        {
            Assert.Equal(bytes, Read(socket, bytes.Length));
        }

        /// <summary>Waits for the operation to end, then ends it the way the client does.</summary>
        public static T End<T>(IAsyncResult operation, Func<IAsyncResult, T> end)
        {
            Assert.True(operation.AsyncWaitHandle.WaitOne(Wait), "the operation did not complete");
            return end(operation);
        }

        /// <summary>A socket bound the way ProxyClient.CreateBoundSocket binds it.</summary>
        public static Socket BoundSocket()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            return socket;
        }

        /// <summary>Bytes flow both ways once the handshake is done: ClientSide pairs with PeerSide.</summary>
        public static void ClientSide(Socket client)
        {
            client.ReceiveTimeout = (int)Wait.TotalMilliseconds;
            client.Send(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 4, 5 }, Read(client, 2));
        }

        public static void PeerSide(Socket peer)
        {
            Expect(peer, 1, 2, 3);
            peer.Send(new byte[] { 4, 5 });
        }
    }
}
