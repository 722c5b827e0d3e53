using App.Net;
using App.Text;

namespace App.Data;

/// <summary>
/// What the handlers share about the server: the latency the relays measure, and the switches of
/// the data file that Launcher names.
/// </summary>
public class ServerState : ClientHandler
{
    private const string Section = "Mods";
    private const int LatencySamples = 5;

    private readonly object _latencyLock = new();
    private readonly IniFile _settings = new(Path.Combine(IniFile.GetBaseDirectory(), StringTable.Text47(), StringTable.Text48()));
    private IntWindow _latency = new(LatencySamples);

    public ServerState()
    {
        RelayConnection.LatencyMeasured += OnLatencyMeasured;
    }

    private void OnLatencyMeasured(int latency)
    {
        // A lost reply is reported as -1 and left out.
        if (latency < 0)
            return;
        lock (_latencyLock)
            _latency.Push(latency);
    }

    /// <summary>
    /// The average latency in ms; while the window still holds a zero, its largest sample.
    /// </summary>
    public int GetLatency()
    {
        lock (_latencyLock)
            return _latency.Summarize();
    }

    /// <summary>
    /// True while the latency window still holds a zero.
    /// </summary>
    public bool IsLatencyFilling()
    {
        lock (_latencyLock)
            return _latency.Samples.Contains(0);
    }

    public bool IsMountingEnabled() => _settings.ReadBool(Section, "Mounting", true);

    public bool IsSwitchSetEnabled() => _settings.ReadBool(Section, "SwitchSet", true);
}
