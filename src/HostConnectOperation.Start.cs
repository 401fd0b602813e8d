/*
 * Connects a socket to a remote endpoint asynchronously under a connect timeout, then hands
 * control to the derived class's OnConnectSucceeded, which can send a request with SendBytes.
 * OnSent then reads the reply through the base class's ReceiveReply. The connect timeout is
 * registered in ExpiringCache before BeginConnect and removed once the connect finishes. A
 * disposed socket during the connect or the send is reported as ConnectTimeoutException or
 * SendTimeoutException. Callers read the outcome with GetOperationResult.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Velravex.Net.Proxy.Exceptions;

internal abstract partial class HostConnectOperation<T>
    : TimedHandshakeOperation<T>
{
    static readonly AsyncCallback CallbackEndConnect = new AsyncCallback(Callback);

    #region Start

    public override void Run()
    {
        try
        {
            ExpiringCache.Add(socket, connectTimeout, cancelRegistration);

            IAsyncResult result = socket.BeginConnect(remoteEndPoint, CallbackEndConnect, this);
            if (result.CompletedSynchronously)
            {
                // When BeginConnect finishes synchronously, Callback returns early and the work
                // runs here instead, so CompleteConnect runs once per connect.
                CompleteConnect(result);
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

        CompleteConnect(result);
    }

    private static void CompleteConnect(IAsyncResult result)
    {
        HostConnectOperation<T> op = (HostConnectOperation<T>)result.AsyncState;

        try
        {
            // The timeout registration is removed before EndConnect, so it is dropped whether the
            // connect succeeded or threw.
            ExpiringCache.Remove(op.cancelRegistration);

            op.socket.EndConnect(result);

            op.OnConnectSucceeded();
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

    protected void SendBytes(byte[] data)
    {
        new TcpSendOperation(socket, data, sendTimeout, this, new AsyncCallback(OnSent), this).StartSend();
    }

    protected static void OnSent(IAsyncResult result)
    {
        HostConnectOperation<T> op = (HostConnectOperation<T>)result.AsyncState;

        try
        {
            TcpSendOperation.CompleteSendOperation(result);

            op.ReceiveReply();
        }
        catch (Exception exception)
        {
            // A disposed socket, thrown directly or wrapped in an IOException, is reported as a
            // send timeout; any other failure is passed on as it is.
            if (exception is ObjectDisposedException || (exception is IOException && exception.InnerException is ObjectDisposedException))
            {
                op.Complete(op.CompletedSynchronously, new SendTimeoutException(exception));
                return;
            }

            op.Complete(op.CompletedSynchronously, exception);
        }
    }

    public static T GetOperationResult(IAsyncResult result)
    {
        return AsyncOperationBase.EndOperation<HostConnectOperation<T>>(result).Result;
    }

    #endregion
}
