using System.Net;
using System.Net.Sockets;

namespace App.Net;

internal enum Direction
{
    Inbound,
    Outbound,
}

/// <summary>
/// Listens on a free local port from construction on, takes one client at a time, connects it to
/// host:port and pumps both ways on background threads. When either side closes, or a callback
/// throws, both close, OnReset runs and the next client is accepted.
/// </summary>
internal abstract class ProxyConnection
{
    private readonly TcpListener _listener;
    private readonly object _clientLock = new();
    private readonly object _serverLock = new();
    private NetworkStream? _clientStream;
    private NetworkStream? _serverStream;

    public string Name { get; }
    public string Host { get; }
    public int Port { get; }
    public IPEndPoint LocalEndPoint { get; }
    public IPEndPoint RemoteEndPoint { get; private set; }

    protected ProxyConnection(string name, string host, int port)
        : this(name, host, port, IPAddress.Loopback.ToString())
    {
    }

    protected ProxyConnection(string name, string host, int port, string listenHost)
    {
        Name = name;
        Host = host;
        Port = port;
        _listener = new TcpListener(IPAddress.Parse(listenHost), 0);
        _listener.Start();
        LocalEndPoint = (IPEndPoint)_listener.LocalEndpoint;
        new Thread(AcceptClients) { IsBackground = true, Name = name }.Start();
    }

    protected abstract void OnClientData(byte[] data, int length);
    protected abstract void OnServerData(byte[] data, int length);
    protected abstract void OnReset();
    public abstract void DeliverToServer(byte[] data, IConnection connection);
    public abstract void DeliverToClient(byte[] data, IConnection connection);

    public void ForwardToClient(byte[] data, int length)
    {
        lock (_clientLock)
            _clientStream?.Write(data, 0, length);
    }

    public void SendToClient(byte[] data) => ForwardToClient(data, data.Length);

    public void SendToServer(byte[] data)
    {
        lock (_serverLock)
            _serverStream?.Write(data, 0, data.Length);
    }

    private void AcceptClients()
    {
        while (true)
        {
            TcpClient client = _listener.AcceptTcpClient();
            TcpClient? server = null;
            try
            {
                // The host is resolved only now, when a client has come.
                server = new TcpClient(Host, Port);
                RemoteEndPoint = (IPEndPoint)server.Client.RemoteEndPoint;
                NetworkStream clientStream = client.GetStream();
                NetworkStream serverStream = server.GetStream();
                lock (_clientLock)
                    _clientStream = clientStream;
                lock (_serverLock)
                    _serverStream = serverStream;
                var clientPump = new Thread(() => Pump(clientStream, OnClientData, client, server)) { IsBackground = true };
                clientPump.Start();
                Pump(serverStream, OnServerData, client, server);
                clientPump.Join();
            }
            catch (Exception)
            {
                // The server could not be reached: the client is closed below.
            }
            finally
            {
                client.Close();
                server?.Close();
                lock (_clientLock)
                    _clientStream = null;
                lock (_serverLock)
                    _serverStream = null;
                OnReset();
            }
        }
    }

    private static void Pump(Stream from, Action<byte[], int> onData, TcpClient client, TcpClient server)
    {
        try
        {
            var buffer = new byte[65536];
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                onData(buffer, read);
        }
        catch (Exception)
        {
            // A closed socket or a throwing callback ends this pump; closing both ends the other.
        }
        finally
        {
            client.Close();
            server.Close();
        }
    }
}
