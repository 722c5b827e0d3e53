using System.Net;

namespace App.Net;

/// <summary>
/// The relays opened so far, by the host and port they lead to, so that each is opened once.
/// </summary>
internal static class ProxyRegistry
{
    private static readonly Dictionary<string, ProxyConnection> Proxies = new();

    public static void Add(ProxyConnection proxy)
    {
        lock (Proxies)
            Proxies[proxy.Host + ":" + proxy.Port] = proxy;
    }

    public static bool TryGet(string host, int port, out ProxyConnection proxy)
    {
        lock (Proxies)
            return Proxies.TryGetValue(host + ":" + port, out proxy);
    }
}

/// <summary>
/// The relay that last heard from its server, through which locally built packets reach the client.
/// </summary>
internal static class ClientState
{
    private static volatile ProxyConnection? _sink;

    public static IPAddress? ServerAddress { get; private set; }

    public static void SetSink(ProxyConnection sink) => _sink = sink;
    public static ProxyConnection? GetSink() => _sink;
    public static void SetServerAddress(IPAddress address) => ServerAddress = address;

    // No code here sets a client version.
    public static int GetVersion() => 0;
}

internal static class MessageSender
{
    /// <summary>
    /// Sends a locally built packet to the client with a ready context, so no handler sees it.
    /// </summary>
    public static void SendToClient(Packet packet)
    {
        var context = new PacketContext(typeof(MessageSender), LogLevel.Debug);
        context.SetReady(true);
        ClientState.GetSink()?.DeliverToClient(packet.Build(0), context);
    }
}
