/*
 * Asks a proxy server to connect on to a target endpoint. Start connects the socket to the proxy
 * under a connect timeout, and OnProxyConnected builds a text request naming the target and sends
 * it. ReceiveResponse then reads until one of two terminator sequences arrives, and ParseResponse
 * checks the status line and completes with the proxied socket. Each step is a static callback
 * that recovers the operation from AsyncState and turns any exception into a failed completion,
 * with ObjectDisposedException reported as ConnectTimeoutException.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Velravex.Net.Proxy;
using Velravex.Net.Proxy.HttpConnect;
using Velravex.Net.Proxy.Resources;
using Velravex.Net.Proxy.Exceptions;
using Velravex.Net.Proxy.Exceptions.HttpConnect;

internal partial class HttpConnectOperation<T>
    : AsyncOperation<T>
    , CacheOwner
    , ICancellableOperation
    , IProxyRequest<T>
    , IAsyncOperation<T>
    , IAsyncResult
    where T : IProxiedSocket
{

    static readonly AsyncCallback CallbackEndConnect = new AsyncCallback(Callback);
    /// <summary>
    /// Built once from a resource pattern; ParseResponse reads the status code from a named group
    /// of its match.
    /// </summary>
    static readonly Regex StatusLineRegex = new Regex(ResourceStringLoader.GetString(34879));

    private readonly T _proxiedSocket;
    private readonly Socket _socket;
    private readonly IPEndPoint _ipEndPoint;
    private readonly HttpBasicAuthentication _authentication;
    private readonly IPEndPoint _proxyServerIPEndPoint;

    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _sendTimeout;
    private readonly TimeSpan _receiveTimeout;

    /// <summary>
    /// Key under which the connect timeout is registered in ExpiringCache; OnProxyConnected removes
    /// it once the connect finishes.
    /// </summary>
    private readonly CacheKey _timeout;

    #region Start

    public void Start()
    {
        try
        {
            ExpiringCache.Add(_socket, _connectTimeout, _timeout);

            IAsyncResult result = _socket.BeginConnect(_proxyServerIPEndPoint, CallbackEndConnect, this);
            // A synchronous completion is handled here; Callback returns early for it, so
            // OnProxyConnected runs only once.
            if (result.CompletedSynchronously)
            {
                OnProxyConnected(result);
            }
        }
        catch (Exception exception)
        {
            Complete(ValueTables.GetIntAt(5) != 0, exception);
        }
    }

    private static void Callback(IAsyncResult result)
    {
        if (result.CompletedSynchronously)
        {
            return;
        }

        OnProxyConnected(result);
    }

    private static void OnProxyConnected(IAsyncResult result)
    {
        HttpConnectOperation<T> op = (HttpConnectOperation<T>)result.AsyncState;

        try
        {
            // The connect timeout is removed first, so it no longer applies while the request is
            // built and sent; the send runs under its own timeout.
            ExpiringCache.Remove(op._timeout);

            op._socket.EndConnect(result);

            StringBuilder builder = new StringBuilder();

            // The address family decides whether two extra resource strings are placed around the
            // address; for other families those two format arguments are empty strings.
            bool isIPv6 = (int)op._ipEndPoint.AddressFamily == ValueTables.GetIntAt(4);

            // The request line and the host line are formatted from the same four values: address,
            // port and the two family-dependent strings, each stored at an index taken from
            // ValueTables.
            object[] connectArgs = new object[ValueTables.GetIntAt(8)];
            connectArgs[ValueTables.GetIntAt(0)] = op._ipEndPoint.Address;
            connectArgs[ValueTables.GetIntAt(5)] = op._ipEndPoint.Port;
            connectArgs[ValueTables.GetIntAt(3)] = isIPv6 ? ResourceStringLoader.GetString(34990) : string.Empty;
            connectArgs[ValueTables.GetIntAt(9)] = isIPv6 ? ResourceStringLoader.GetString(34988) : string.Empty;
            builder.AppendFormat(ResourceStringLoader.GetString(34953), connectArgs);

            object[] hostArgs = new object[ValueTables.GetIntAt(8)];
            hostArgs[ValueTables.GetIntAt(0)] = op._ipEndPoint.Address;
            hostArgs[ValueTables.GetIntAt(5)] = op._ipEndPoint.Port;
            hostArgs[ValueTables.GetIntAt(3)] = isIPv6 ? ResourceStringLoader.GetString(34990) : string.Empty;
            hostArgs[ValueTables.GetIntAt(9)] = isIPv6 ? ResourceStringLoader.GetString(34988) : string.Empty;
            builder.AppendFormat(ResourceStringLoader.GetString(34978), hostArgs);

            // The executing assembly's name and version are written into a further request line.
            var currentExecutingAssembly = Assembly.GetExecutingAssembly().GetName();
            builder.AppendFormat(ResourceStringLoader.GetString(34903), currentExecutingAssembly.Name, currentExecutingAssembly.Version);
            // With authentication set, a line carrying the Base64 of the username and password is
            // added, joined by a resource format and ASCII-encoded, so any non-ASCII character
            // becomes '?'. Without authentication no credentials are sent.
            if (op._authentication != null)
            {
                builder.AppendFormat(ResourceStringLoader.GetString(34942), Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format(ResourceStringLoader.GetString(34847), op._authentication.Username, op._authentication.Password))));
            }

            // This closing string is also one of the separators ParseResponse splits the reply on.
            builder.Append(ResourceStringLoader.GetString(34839));

            var data = Encoding.ASCII.GetBytes(builder.ToString());


            // The send runs under the send timeout and continues in ReceiveResponse, with this
            // operation as its state.
            new TcpSendOperation(op._socket, data, op._sendTimeout, op, new AsyncCallback(ReceiveResponse), op).StartSend();
        }
        catch (ObjectDisposedException objectDisposedException)
        {
            op.Complete(result.CompletedSynchronously, new ConnectTimeoutException(objectDisposedException));
        }
        catch (Exception exception)
        {
            op.Complete(result.CompletedSynchronously, exception);
        }
    }

    private static void ReceiveResponse(IAsyncResult result)
    {
        HttpConnectOperation<T> op = (HttpConnectOperation<T>)result.AsyncState;

        try
        {
            TcpSendOperation.CompleteSendOperation(result);

            // Two terminator byte sequences built from resource strings are handed to
            // SocketReceiver together with the connect timeout; the reply is parsed in
            // ParseResponse.
            byte[][] terminators = new byte[ValueTables.GetIntAt(3)][];
            terminators[ValueTables.GetIntAt(0)] = Encoding.ASCII.GetBytes(ResourceStringLoader.GetString(34826));
            terminators[ValueTables.GetIntAt(5)] = Encoding.ASCII.GetBytes(ResourceStringLoader.GetString(34831));

            new SocketReceiver(op._socket, default(int?), default(int?), new TimeSpan?(op._connectTimeout), new int?(ValueTables.GetIntAt(5)), terminators, op, new AsyncCallback(ParseResponse), op).Drain();
        }
        catch (ObjectDisposedException objectDisposedException)
        {
            op.Complete(result.CompletedSynchronously, new ConnectTimeoutException(objectDisposedException));
        }
        catch (Exception exception)
        {
            op.Complete(result.CompletedSynchronously, exception);
        }
    }

    private static void ParseResponse(IAsyncResult result)
    {
        HttpConnectOperation<T> op = (HttpConnectOperation<T>)result.AsyncState;

        try
        {
            IEnumerable<Byte> lineReceived = AsyncOperation<IEnumerable<Byte>>.EndResult(result);

            // The received bytes are decoded as ASCII and split into lines on two separators, with
            // split options from ValueTables; the first piece is treated as the status line.
            var line = Encoding.ASCII.GetString(new List<Byte>(lineReceived).ToArray());

            String[] separators = new String[ValueTables.GetIntAt(3)];
            separators[ValueTables.GetIntAt(0)] = ResourceStringLoader.GetString(34839);
            separators[ValueTables.GetIntAt(5)] = ResourceStringLoader.GetString(34818);
            var lines = line.Split(separators, (StringSplitOptions)ValueTables.GetIntAt(5));

            var status = lines[ValueTables.GetIntAt(0)];

            var statusMatch = StatusLineRegex.Match(status);
            // A status line that doesn't match the pattern fails with HttpException naming that
            // line.
            if (!statusMatch.Success)
            {
                throw new HttpException(String.Format(Strings.InvalidStatusLineMessage, status));
            }

            var code = statusMatch.Groups[ResourceStringLoader.GetString(34816)].Value;

            // A non-numeric code makes Convert.ToInt32 throw, and the general catch passes that
            // on. A code below the low table bound or at or above the high one fails with
            // ConnectionRefusedException, which carries every split line as its HttpHeaders.
            Int32 statusCode = Convert.ToInt32(code);
            if (statusCode < ValueTables.GetIntAt(15) || statusCode >= ValueTables.GetIntAt(16))
            {
                throw new ConnectionRefusedException(String.Format(Strings.ConnectionRefusedMessage, op._ipEndPoint, statusCode), lines);
            }

            op.Complete(op._proxiedSocket, result.CompletedSynchronously);
        }
        catch (SocketOperationException)
        {
            // A SocketOperationException from the receiver is reported as an incomplete reply.
            op.Complete(result.CompletedSynchronously, new HttpException(Strings.IncompleteReplyMessage));
        }
        catch (ObjectDisposedException objectDisposedException)
        {
            op.Complete(result.CompletedSynchronously, new ConnectTimeoutException(objectDisposedException));
        }
        catch (Exception exception)
        {
            op.Complete(result.CompletedSynchronously, exception);
        }
    }

    #endregion
}
