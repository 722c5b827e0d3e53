using App.Data;

namespace App.Net;

/// <summary>
/// A plugin that adds packet handlers when SetUser runs and removes them when it shuts down.
/// </summary>
public class ClientHandler : ISession
{
    private MessageHandlers? _handlers;

    public virtual void SetUser(string name)
    {
    }

    public bool Flags() => true;

    public void a() => GetHandlerRegistries().RemoveAll();

    public MessageHandlers GetHandlerRegistries() => _handlers ??= new MessageHandlers(this);
}
