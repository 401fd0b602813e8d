using System;

/// <summary>
/// A pending connect, bind or accept that a client's End call takes back; covariant, so a request
/// for a concrete socket passes as one for its interfaces.
/// </summary>
internal interface IProxyRequest<out T> : IAsyncResult
{
}
