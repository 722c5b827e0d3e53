/*
 * Answers the client's 23023 request for a device state without waiting for the server. OnIdent
 * takes the player id from server packet 49. SendPacketWithCallback looks up the device in the
 * shared SwitchController, sends the client a 23024 reply with its state, and registers a handler
 * for the server's own 23024 that appends StringTable.Text205() and marks it Active and completed.
 */
using System.Threading.Tasks;

namespace App.Net;

using App.Data;
using App.Text;

public class SwitchSetHandler : ClientHandler
{
    public const long FlagHigh = 3458764513820540928L;
    public const long FlagLow = 1152921504606846977L;

    private const string ModName = "SwitchSet";
    /// <summary>
    /// The player id from packet 49; it stays zero until one arrives.
    /// </summary>
    private long ownerId;
    private ServerState serverState;
    private SwitchController controller;

    public SwitchSetHandler(SwitchController controller, ServerState state)
    {
        serverState = state;
        this.controller = controller;
    }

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
        var events = GetHandlerRegistries();

        events.Server().Add(49, OnIdent, false);
        events.Client().Add(23023, SendPacketWithCallback, false);
    }

    /// <summary>
    /// Acts only when serverState.IsSwitchSetEnabled() holds, the packet matches the id captured in
    /// OnIdent, and the device is known. Any other packet is left untouched.
    /// </summary>
    public void SendPacketWithCallback(Packet packet, IConnection dispatcher)
    {
        if (!serverState.IsSwitchSetEnabled())
            return;
        if (packet.Id != GetOwnerId())
            return;

        // The first long of the request is the device key looked up in the controller's devices.
        long device = packet.GetLong();
        PacketRecord targetDevice;
        if (!controller.GetDevices().TryGetValue(device, out targetDevice)) return;

        int state = targetDevice.GetState();

        var earlyReply = new Packet(23024, GetOwnerId(), StringTable.Text17());
        earlyReply.PutByte(1);
        earlyReply.PutInt(state);

        // Sent from a continuation after a delay of at least one millisecond, not within this
        // handler call.
        _ = Task.Delay(1).ContinueWith(_ => MessageSender.SendToClient(earlyReply));

        // This handler is registered with true, unlike the ones in Start.
        GetHandlerRegistries().Server().Add(23024, (response, responseDispatcher) =>
        {
            response.PutString(StringTable.Text205());
            responseDispatcher.SetResult(ConnectionMode.Active);
            responseDispatcher.SetCompleted(true);
        }, true);
    }

    /// <summary>
    /// Reads the same field layout as MountingHandler.OnIdent to reach the id.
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
