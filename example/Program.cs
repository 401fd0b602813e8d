/*
 * Parses a proxy kind and two end points from the command line, optionally sets a licence key,
 * connects to the target through the chosen client and prints the connected socket's local and
 * remote end points. A usage error returns 2. Any exception raised inside the try, including a
 * parse failure, returns 1 with its type and message. Success returns 0.
 */
using System;
using System.Net;
using Velravex.Net.Proxy;

// Connects to a target through a SOCKS4, SOCKS5 or HTTP CONNECT proxy and prints the end points
// of the connected socket.
static class Program
{
    static IPEndPoint Parse(string text)
    {
        // Splitting at the last colon lets an IPv6 address keep its inner colons: "[::1]:1080"
        // gives "[::1]", which Trim turns into ::1, and port 1080. Text with no colon makes colon
        // -1, so Substring(0, -1) throws and Main returns 1.
        int colon = text.LastIndexOf(':');
        return new IPEndPoint(IPAddress.Parse(text.Substring(0, colon).Trim('[', ']')), int.Parse(text.Substring(colon + 1)));
    }

    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: ProxyExample socks4|socks5|http <proxy ip:port> <target ip:port> [licence key]");
            return 2;
        }
        try
        {
            // The key is set before any client is built, because the client constructors throw
            // LicenseException when no valid licence is present.
            if (args.Length > 3)
                LicensingManager.SetLicenseKey(args[3]);
            IPEndPoint proxy = Parse(args[1]), target = Parse(args[2]);
            IProxiedSocket connected;
            switch (args[0])
            {
                case "socks4": connected = new Socks4Client(proxy).Connect(target); break;
                case "socks5": connected = new Socks5Client(proxy).Connect(target); break;
                case "http": connected = new HttpConnectClient(proxy).Connect(target); break;
                default: throw new ArgumentException("unknown proxy kind: " + args[0]);
            }
            Console.WriteLine("connected: local {0}, remote {1}", connected.Socket.LocalEndPoint, connected.Socket.RemoteEndPoint);
            // The socket is closed at once, since the run only shows that the handshake succeeded.
            connected.Socket.Close();
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("{0}: {1}", e.GetType().FullName, e.Message);
            return 1;
        }
    }
}
