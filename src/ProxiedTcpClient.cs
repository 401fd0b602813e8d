/// <summary>
/// Keeps a TcpClient together with its Client socket, which goes to the base, so both views of the
/// connection stay available.
/// </summary>
internal class ProxiedTcpClient : ProxiedSocketBase, Velravex.Net.Proxy.IProxiedTcpClient, Velravex.Net.Proxy.IProxiedSocket {
    private System.Net.Sockets.TcpClient tcpClient;
    public System.Net.Sockets.TcpClient TcpClient {
        get {
            return tcpClient;
        }
        private set {
            tcpClient = value;
        }
    }
    /// <summary>
    /// A null tcpClient causes a NullReferenceException when its Client is read, before any field
    /// is set.
    /// </summary>
    public ProxiedTcpClient(System.Net.Sockets.TcpClient tcpClient) : base(tcpClient.Client) {
        this.TcpClient = tcpClient;
    }
}
