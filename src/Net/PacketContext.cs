namespace App.Net;

public enum ConnectionMode
{
    Forward,
    // Not forwarded; the continuations still run.
    Active,
    Idle,
}

public enum LogLevel
{
    None,
    Debug,
}

/// <summary>
/// What the handlers decide about one packet on its way through a relay.
/// </summary>
public interface IConnection
{
    LogLevel Level { get; }
    ConnectionMode Mode { get; }
    List<Action>? Callbacks { get; }
    bool IsCompleted { get; }
    void SetResult(ConnectionMode mode);
    void AddContinuation(Action callback);
    void SetCompleted(bool completed);
    bool IsReady();
    void SetReady(bool ready);
    void RunContinuations();
}

public class PacketContext : IConnection
{
    private bool _ready;

    public PacketContext(object source, LogLevel level)
    {
        Source = source;
        Level = level;
    }

    public object Source { get; }
    public LogLevel Level { get; }
    public ConnectionMode Mode { get; private set; }
    public List<Action>? Callbacks { get; private set; }
    public bool IsCompleted { get; private set; }

    public void SetResult(ConnectionMode mode) => Mode = mode;
    public void AddContinuation(Action callback) => (Callbacks ??= new()).Add(callback);
    public void SetCompleted(bool completed) => IsCompleted = completed;

    /// <summary>
    /// A ready context holds a packet that is already built: no handler sees it.
    /// </summary>
    public bool IsReady() => _ready;
    public void SetReady(bool ready) => _ready = ready;

    /// <summary>
    /// Runs the queued continuations now, for a context that no relay delivers.
    /// </summary>
    public void RunContinuations() => Callbacks?.ForEach(callback => callback());
}
