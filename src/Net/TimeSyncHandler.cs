using System;

namespace App.Net;

using App.Data;
using App.Text;

/// <summary>
/// Records when 265355786 was last seen and the id from the last 31 packet whose first bool is
/// true.
/// </summary>
public class TimeSyncHandler : ClientHandler
{
    public const long FlagHigh = 3458764513820540928L;
    public const long FlagLow = 1152921504606846977L;

    private const string ModName = "SwitchSet";

    private long ownerId;
    private const int MountKind = 5;

    private long lastMarkTime;
    private long focusedId;

    public long GetOwnerId()
    {
        return ownerId;
    }

    private void SetOwnerId(long value)
    {
        ownerId = value;
    }

    public override void Start(string _)
    {
        GetHandlerRegistries().Server().Add(49, OnIdent, false); // ident
        GetHandlerRegistries().Client().Add(265355786, OnTimeMark, false);
        GetHandlerRegistries().Server().Add(31, OnFocus, false);
    }

    private void OnTimeMark(Packet packet, IConnection _)
    {
        // Milliseconds. DateTime.Now follows changes to the local clock.
        lastMarkTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
    }

    /// <summary>
    /// Packets whose first bool is false pass through unchanged. Otherwise the id is kept and the
    /// packet is set to Idle.
    /// </summary>
    private void OnFocus(Packet packet, IConnection dispatcher)
    {
        if (!packet.GetBool())
            return;

        focusedId = packet.GetLong();

        dispatcher.SetResult(ConnectionMode.Idle);
    }

    /// <summary>
    /// Same read order as the other handlers; the owner id comes last.
    /// </summary>
    private void OnIdent(Packet packet, IConnection dispatcher)
    {
        if (!packet.GetBool())
            return;

        packet.GetString();
        packet.GetString();
        packet.GetShort();
        packet.GetString();
        packet.GetString();
        packet.GetShort();
        packet.GetShort();
        packet.GetInt(StringTable.Text17());

        SetOwnerId(packet.GetLong());
    }
}
