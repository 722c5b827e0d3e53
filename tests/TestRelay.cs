using App.Net;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The handlers, relays and trace listeners are shared by the whole program, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test server on loopback and a test client that reaches it through a relay, past the seed and
/// the handshake; the framed ends are the stand-ins' own.
/// </summary>
internal sealed class TestRelay
{
    public const long Owner = 1001;
    private readonly TcpListener _listener;

    public TestRelay(IPAddress address)
    {
        _listener = new TcpListener(address, 0);
        _listener.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public Frames Server { get; private set; } = null!;
    public Frames Client { get; private set; } = null!;

    /// <summary>
    /// A server with a relay to it, opened as Launcher opens its first one, and a client through it.
    /// </summary>
    public static TestRelay Open()
    {
        var line = new TestRelay(IPAddress.Loopback);
        var relay = new RelayConnection(Direction.Inbound, nameof(TestRelay), IPAddress.Loopback.ToString(), line.Port, IPAddress.Loopback.ToString());
        line.Connect(relay.LocalEndPoint);
        return line;
    }

    public void Connect(IPEndPoint relay)
    {
        var client = new TcpClient(relay.AddressFamily);
        client.Connect(relay);
        Server = new Frames(_listener.AcceptTcpClient(), 0x5EED, true, TextWriter.Null, "server");
        Client = new Frames(client, 0, false, TextWriter.Null, "client");
        Server.Send([7], new PacketHeader { IsChecked = true });
        Assert.True(Client.Received.TryTake(out _, 5000));
    }

    /// <summary>
    /// The op of the next frame that this end receives.
    /// </summary>
    public static int NextOp(Frames end)
    {
        Assert.True(end.Received.TryTake(out var frame, 5000));
        return new Packet(frame.Payload).Op;
    }

    public static Packet Make(int op, long id, params object[] values)
    {
        var packet = new Packet(op, id, nameof(TestRelay));
        foreach (object value in values)
        {
            switch (value)
            {
                case byte v: packet.PutByte(v); break;
                case bool v: packet.PutBool(v); break;
                case short v: packet.PutShort(v); break;
                case ushort v: packet.PutUShort(v); break;
                case int v: packet.PutInt(v); break;
                case long v: packet.PutLong(v); break;
                default: packet.PutString((string)value); break;
            }
        }
        return packet;
    }

    /// <summary>
    /// A 49 channel info whose last field, the owner id, the handlers keep.
    /// </summary>
    public static Packet ChannelInfo(string server, int port) =>
        Make(49, Owner, true, server, App.Text.StringTable.Text429, (short)1, App.Text.StringTable.Text80, App.Text.StringTable.Text80, (ushort)port, (ushort)port, 0, Owner);
}

/// <summary>
/// Registers plugins as Launcher does, through Start, and shuts them down after each test.
/// </summary>
public abstract class PluginTestBase : IDisposable
{
    private readonly List<ClientHandler> _plugins = new();

    protected T Register<T>(T plugin) where T : ClientHandler
    {
        plugin.Start(typeof(T).Name);
        _plugins.Add(plugin);
        return plugin;
    }

    public void Dispose() => _plugins.ForEach(plugin => plugin.Shutdown());
}
