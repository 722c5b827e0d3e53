using App.Net;
using App.Text;

namespace App.Data;

/// <summary>
/// Learns the devices from traffic: a client 23023 names a device, and the server's 23024 reply
/// with 1 gives its record. Also holds the busy time that the 37002 event sets.
/// </summary>
public class SwitchController : ClientHandler
{
    private readonly Dictionary<long, PacketRecord> _devices = new();
    private long _requestedDevice;
    private DateTime _busyUntil;

    public SwitchController(ServerState state)
    {
    }

    public override void Start(string _)
    {
        GetHandlerRegistries().Client().Add(23023, OnRequest, false);
        GetHandlerRegistries().Server().Add(23024, OnReply, false);
    }

    private void OnRequest(Packet packet, IConnection _)
    {
        _requestedDevice = packet.GetLong();
    }

    private void OnReply(Packet packet, IConnection _)
    {
        if (packet.GetByte() == 1)
            _devices[_requestedDevice] = new PacketRecord(packet.GetInt(StringTable.Text17()));
    }

    public Dictionary<long, PacketRecord> GetDevices() => _devices;

    /// <summary>
    /// Busy for the next ms milliseconds.
    /// </summary>
    public void SetBusy(float ms) => _busyUntil = DateTime.UtcNow.AddMilliseconds(ms);

    public bool IsBusy() => DateTime.UtcNow < _busyUntil;
}

public class PacketRecord
{
    private readonly int _state;

    public PacketRecord(int state)
    {
        _state = state;
    }

    public int GetState() => _state;
}
