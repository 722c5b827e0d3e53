using App.Data;

namespace App.Net;

/// <summary>
/// A plugin that adds packet handlers when Start runs and removes them when it shuts down.
/// </summary>
public class ClientHandler : ISession
{
    private MessageHandlers? _handlers;

    public virtual void Start(string name)
    {
    }

    public bool IsListed() => true;

    public void Shutdown() => GetHandlerRegistries().RemoveAll();

    public MessageHandlers GetHandlerRegistries() => _handlers ??= new MessageHandlers(this);
}
