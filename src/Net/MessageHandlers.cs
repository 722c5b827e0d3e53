using System.Diagnostics;

namespace App.Net;

/// <summary>
/// The handlers of both directions, by op. Each plugin adds through its own instance, which marks
/// what it adds as that plugin's, so that RemoveAll takes it away again.
/// </summary>
public class MessageHandlers
{
    private static readonly List<Handler> FromServer = new();
    private static readonly List<Handler> FromClient = new();
    private readonly HandlerRegistry _server;
    private readonly HandlerRegistry _client;

    public MessageHandlers(object owner)
    {
        _server = new HandlerRegistry(FromServer, owner);
        _client = new HandlerRegistry(FromClient, owner);
    }

    /// <summary>
    /// Handlers of packets from the server.
    /// </summary>
    public HandlerRegistry Server() => _server;

    /// <summary>
    /// Handlers of packets from the client.
    /// </summary>
    public HandlerRegistry Client() => _client;

    public void RemoveAll()
    {
        _server.RemoveAll();
        _client.RemoveAll();
    }

    public static void HandleClient(byte[] data, IConnection connection) => Handle(FromClient, nameof(FromClient), data, connection);
    public static void HandleServer(byte[] data, IConnection connection) => Handle(FromServer, nameof(FromServer), data, connection);

    /// <summary>
    /// Runs every handler of the op in the order they were added, each on a fresh Packet, over a
    /// copy of the list, since handlers add others while they run. A once handler goes away after
    /// a run in which it marked the context completed.
    /// </summary>
    private static void Handle(List<Handler> handlers, string direction, byte[] data, IConnection connection)
    {
        var packet = new Packet(data);
        if (connection.Level == LogLevel.Debug)
            Trace.WriteLine($"{direction} op {packet.Op} id {packet.Id} length {data.Length}");
        if (connection.IsReady())
            return;

        Handler[] matching;
        lock (handlers)
            matching = handlers.Where(handler => handler.Op == packet.Op).ToArray();
        foreach (Handler handler in matching)
        {
            connection.SetCompleted(false);
            handler.Action(new Packet(data), connection);
            if (handler.Once && connection.IsCompleted)
            {
                lock (handlers)
                    handlers.Remove(handler);
            }
        }
    }
}

public class HandlerRegistry
{
    private readonly List<Handler> _handlers;
    private readonly object _owner;

    internal HandlerRegistry(List<Handler> handlers, object owner)
    {
        _handlers = handlers;
        _owner = owner;
    }

    public void Add(int op, Action<Packet, IConnection> action, bool once)
    {
        lock (_handlers)
            _handlers.Add(new Handler(_owner, op, action, once));
    }

    internal void RemoveAll()
    {
        lock (_handlers)
            _handlers.RemoveAll(handler => handler.Owner == _owner);
    }
}

internal class Handler(object owner, int op, Action<Packet, IConnection> action, bool once)
{
    public object Owner { get; } = owner;
    public int Op { get; } = op;
    public Action<Packet, IConnection> Action { get; } = action;
    public bool Once { get; } = once;
}
