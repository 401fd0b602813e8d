/// <summary>
/// Async result for the SOCKS5 method that needs no credentials: the caller marks it successful at
/// once, and EndAuthentication passes it to the base EndOperation.
/// </summary>
internal class AnonymousAuthenticationOperation : AsyncOperationBase {
    internal AnonymousAuthenticationOperation(System.AsyncCallback callback, object state) : base(callback, state) {
    }
    internal void CompleteAuthentication() {
        Complete(true);
    }
    internal static void EndAuthentication(System.IAsyncResult iar) {
        AsyncOperationBase.EndOperation<AnonymousAuthenticationOperation>(iar);
    }
}
