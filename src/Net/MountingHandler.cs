/*
 * Handles mount and dismount requests on the relay by building packets for the client itself and
 * registering handlers for the server's later replies. OnIdent takes the player id from server
 * packet 49, and OnMountFinished learns mounts from 130004 packets and saves them to a file that
 * Start reads back. The action-window handlers record per mount whether it is available. On a
 * trigger packet from the client, the handler queues state packets and a reply to the client, then
 * sets activeMountId and awaitingResponse. The handlers added with true read and reset that shared
 * state when the server's replies arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace App.Net;

using App.Data;
using App.Text;

public class MountingHandler : ClientHandler
{
    public const long FlagHigh = 3458764513820540928L;
    public const long FlagLow = 1152921504606846977L;

    private const string ModName = "Mounting";

    private ServerState serverState;
    private SwitchController controller;

    /// <summary>
    /// The player id taken from packet 49; it stays zero until one arrives.
    /// </summary>
    private long ownerId;
    /// <summary>
    /// The mount id read from the last trigger packet; zero means none is pending, and
    /// OnMountMenuOpen does nothing while it is zero.
    /// </summary>
    private long activeMountId;
    private const int MountKind = 5;
    /// <summary>
    /// Set when packets are sent to the client and cleared by the dropdown-closed handlers; while
    /// set, OnMountFinished marks matching 130004 packets Active.
    /// </summary>
    private bool awaitingResponse;

    public long GetOwnerId()
    {
        return ownerId;
    }

    private void SetOwnerId(long value)
    {
        ownerId = value;
    }

    // Known mounts by action id
    private Dictionary<long, MountRecord> mounts = new();

    // Action id -> whether the action window reported it as available
    private Dictionary<long, bool> mountStates = new();

    public MountingHandler(ServerState state, SwitchController controller)
    {
        this.serverState = state;
        this.controller = controller;
    }

    public override void Start(string _)
    {
        // Loaded before any handler is registered, so the first packets see the saved mounts; a
        // malformed file throws out of Start.
        mounts = LoadMounts();

        GetHandlerRegistries().Server().Add(49,    OnIdent,                false); // ident
        GetHandlerRegistries().Server().Add(37002, OnEventText,            false);
        GetHandlerRegistries().Server().Add(21503, OnActionWindowOpen,     false);
        GetHandlerRegistries().Server().Add(21507, OnActionOptionSelected, false);

        // 130000 and 42081 share OnDismountTrigger, and 42084 and 130002 share OnMountMenuOpen;
        // each reply uses the request's Op plus one.
        GetHandlerRegistries().Client().Add(130000, OnDismountTrigger, false);
        GetHandlerRegistries().Client().Add(42081,  OnDismountTrigger, false);
        GetHandlerRegistries().Client().Add(42084,  OnMountMenuOpen,   false);
        GetHandlerRegistries().Client().Add(130002, OnMountMenuOpen,   false);

        GetHandlerRegistries().Server().Add(130004, OnMountFinished, false);
    }

    /// <summary>
    /// Any option packet for a known mount marks it unavailable; unknown ids are ignored.
    /// </summary>
    private void OnActionOptionSelected(Packet packet, IConnection _)
    {
        if (!mounts.ContainsKey(packet.Id))
            return;
        
        if (mountStates.ContainsKey(packet.Id))
        {
            mountStates[packet.Id] = false;
        } else
        {
            mountStates.Add(packet.Id, false);
        }
    }

    /// <summary>
    /// A known mount is marked available only when the packet's first bool is true. Otherwise its
    /// stored state is left as it was.
    /// </summary>
    private void OnActionWindowOpen(Packet packet, IConnection _)
    {
        if (!mounts.ContainsKey(packet.Id))
            return;

        if (!packet.GetBool())
            return;
        
        if (mountStates.ContainsKey(packet.Id))
        {
            mountStates[packet.Id] = true;
        } else
        {
            mountStates.Add(packet.Id, true);
        }
    }

    private void OnEventText(Packet packet, IConnection dispatcher)
    {
        // Only packets for the player's own id adjust the controller.
        if (packet.Id != GetOwnerId())
            return;

        // The first long is skipped to reach the int that is scaled.
        packet.GetLong();
        int text = packet.GetInt(StringTable.Text17());

        // The factor is 0.9 when serverState.IsLatencyFilling() holds, otherwise 1.1. For example,
        // text 500 and serverState.GetLatency() 200 give 500 - 180 = 320 or 500 - 220 = 280.
        float[] textScale = { 0.9f, 1.1f };

        float scale = serverState.IsLatencyFilling() ? textScale[0] : textScale[1];

        // Clamped at zero, so a large serverState.GetLatency() never passes a negative value to
        // controller.SetBusy.
        float ms = Math.Max(0, text - serverState.GetLatency() * scale);

        controller.SetBusy(ms);
    }

    private void OnMountFinished(Packet packet, IConnection dispatcher)
    {
        // Order matters. A 130004 for the pending mount while awaitingResponse holds is only
        // marked Active. Otherwise only packets for the player's id are parsed.
        if (!serverState.IsMountingEnabled()) return;
        if (activeMountId != 0 && activeMountId == packet.Id && awaitingResponse)
        {
            dispatcher.SetResult(ConnectionMode.Active);
            return;
        }

        if (packet.Id != GetOwnerId()) return;

        // A packet for the player while awaitingResponse holds is marked Active but is still
        // parsed below.
        if (awaitingResponse)
        {
            dispatcher.SetResult(ConnectionMode.Active);
        }

        try
        {
            MountRecord infos = default;
            infos.Kind = packet.GetInt(StringTable.Text17());
            // Only kinds 2 and 23 are recorded; every other kind returns here.
            if (infos.Kind != 2 && infos.Kind != 23) return;
            infos.State = packet.GetInt(StringTable.Text17());
            infos.Id = packet.GetLong();
            // A mount already known returns here, so the file is rewritten only when a new mount
            // appears.
            if (mounts.ContainsKey(infos.Id)) return;
            infos.Flags = packet.GetInt(StringTable.Text17());
            if (infos.Kind == 17)
            {
                packet.GetByte();
                packet.GetByte();
                if (packet.GetByte() == 1)
                {
                    infos.Id = packet.GetLong();
                    mounts[infos.Id] = infos;
                }
            } else
            {
                // SaveMounts rewrites the whole file from the dictionary each time.
                mounts[infos.Id] = infos;
                SaveMounts();
            }
        } catch (Exception e)
        {
            // Parse errors are written to the console and not rethrown, so the packet handling
            // goes on.
            Console.WriteLine(StringTable.Text414());
            Console.Write(e);
        }
    }

    /// <summary>
    /// Stored by value in the dictionary, so changing a copy does not change the stored record.
    /// </summary>
    private struct MountRecord
    {
        public int Kind;
        public int State;
        public long Id; // Used as the identifier in the map
        public int Flags;
    }

    // Save the dictionary to disk
    private void SaveMounts()
    {
        using StreamWriter sw = new(Path.Combine(IniFile.GetBaseDirectory(), StringTable.Text415()));

        // The file is overwritten by the StreamWriter and closed when the method ends. Each line
        // holds the key and then the four fields, separated by StringTable.Text231().
        foreach (KeyValuePair<long, MountRecord> kvp in mounts)
        {
            MountRecord val = kvp.Value;
            sw.WriteLine($"{kvp.Key}{StringTable.Text231()}{val.Kind}{StringTable.Text231()}{val.State}{StringTable.Text231()}{val.Id}{StringTable.Text231()}{val.Flags}");
        }
    }

    // Load the dictionary from disk
    private Dictionary<long, MountRecord> LoadMounts()
    {
        string filePath = Path.Combine(IniFile.GetBaseDirectory(), StringTable.Text415());
        // A missing file gives an empty dictionary rather than an error.
        if (!File.Exists(filePath)) return new Dictionary<long, MountRecord>();

        var dict = new Dictionary<long, MountRecord>();
        foreach (string line in File.ReadLines(filePath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Lines are split on ',' and must have exactly five fields; other lines are skipped.
            // The Parse calls use the current culture, which Main sets to invariant. A non-numeric
            // field throws out of LoadMounts and Start.
            string[] parts = line.Split(',');
            if (parts.Length != 5) continue;

            long mountActionId = long.Parse(parts[0]);
            MountRecord info = new()
            {
                Kind = int.Parse(parts[1]),
                State = int.Parse(parts[2]),
                Id = long.Parse(parts[3]),
                Flags = int.Parse(parts[4])
            };
            // A later line with the same key overwrites an earlier one.
            dict[mountActionId] = info;
        }
        return dict;
    }

    /// <summary>
    /// When controller.IsBusy() holds, or the mount is known but marked unavailable, the request is
    /// answered at once with a 0 reply. For a known available mount, two 130004 and two 28002
    /// packets are sent, then a 1 reply, and handlers are added for the replies that follow.
    /// </summary>
    private void OnDismountTrigger(Packet packet, IConnection dispatcher)
    {
        if (!serverState.IsMountingEnabled()) return;
        if (packet.Id != GetOwnerId()) return;

        // The reply uses the request's Op plus one with byte 0 and is sent through a continuation
        // on the dispatcher.
        if (controller.IsBusy())
        {
            var cancelPacket = new Packet(packet.Op + 1, GetOwnerId(), StringTable.Text17());
            cancelPacket.PutByte(0);
            dispatcher.AddContinuation(() => MessageSender.SendToClient(cancelPacket));
            return;
        }

        // Read before the lookup, so it stays set even when the id is not a known mount.
        activeMountId = packet.GetLong();
        if (mounts.TryGetValue(activeMountId, out MountRecord _))
        {
            // A mount with no recorded state counts as available; only an explicit false cancels.
            if (mountStates.TryGetValue(activeMountId, out bool available) && !available)
            {
                var cancelPacket = new Packet(packet.Op + 1, GetOwnerId(), StringTable.Text17());
                cancelPacket.PutByte(0);
                dispatcher.AddContinuation(() => MessageSender.SendToClient(cancelPacket)); // Full cancel
                return;
            }

            awaitingResponse = true;

            // Two 130004 packets, one addressed to the player and one to the mount, each carrying
            // the mount id and ending with byte 1 and the player id.
            var ownerStatePacket = new Packet(130004, GetOwnerId(), StringTable.Text17());
            ownerStatePacket.PutInt(2);
            ownerStatePacket.PutInt(7);
            ownerStatePacket.PutLong(activeMountId);
            ownerStatePacket.PutInt(0);
            ownerStatePacket.PutByte(0);
            ownerStatePacket.PutByte(0);
            ownerStatePacket.PutByte(1);
            ownerStatePacket.PutLong(GetOwnerId());
            var mountStatePacket = new Packet(130004, activeMountId, StringTable.Text17());
            mountStatePacket.PutInt(2);
            mountStatePacket.PutInt(0);
            mountStatePacket.PutLong(activeMountId);
            mountStatePacket.PutInt(32);
            mountStatePacket.PutByte(0);
            mountStatePacket.PutByte(0);
            mountStatePacket.PutByte(1);
            mountStatePacket.PutLong(GetOwnerId());

            // Two 28002 packets follow, one addressed to the mount and one to the player.
            var mountCancelPacket = new Packet(28002, activeMountId, StringTable.Text17());
            mountCancelPacket.PutInt(30);
            mountCancelPacket.PutInt(0);
            mountCancelPacket.PutByte(0);
            mountCancelPacket.PutShort(0);
            var ownerCancelPacket = new Packet(28002, GetOwnerId(), StringTable.Text17());
            ownerCancelPacket.PutInt(21);
            ownerCancelPacket.PutInt(0);
            ownerCancelPacket.PutByte(0);
            ownerCancelPacket.PutShort(0);

            var replyPacket = new Packet(packet.Op + 1, GetOwnerId(), StringTable.Text17());
            replyPacket.PutByte(1);

            // The five packets are sent in this order from a single continuation on the
            // dispatcher.
            dispatcher.AddContinuation(() =>
            {
                MessageSender.SendToClient(ownerStatePacket);
                MessageSender.SendToClient(mountStatePacket);
                MessageSender.SendToClient(mountCancelPacket);
                MessageSender.SendToClient(ownerCancelPacket);
                MessageSender.SendToClient(replyPacket);
            });

            // Registered with true to handle the server's 28002 and its reply to this request.
            GetHandlerRegistries().Server().Add(28002, OnCancelAfterDismount, true);
            GetHandlerRegistries().Server().Add(packet.Op + 1, OnDismountDropdownClosed, true);
        }
    }

    /// <summary>
    /// OnDismountDropdownClosed also calls this with a PacketContext already marked ready. In that
    /// case the packets are queued and sent at once, activeMountId is cleared, and no reply
    /// handlers are added.
    /// </summary>
    private void OnMountMenuOpen(Packet packet, IConnection dispatcher)
    {
        if (!serverState.IsMountingEnabled()) return;
        // Does nothing until OnDismountTrigger has set activeMountId.
        if (packet.Id != GetOwnerId() || activeMountId == 0) return;

        if (mounts.TryGetValue(activeMountId, out MountRecord _))
        {
            // awaitingResponse is set only for a real client packet, not for the ready context
            // built by OnDismountDropdownClosed.
            if (!dispatcher.IsReady())
            {
                awaitingResponse = true;
            }

            // Captured so the 26004 handler below still uses this mount after activeMountId is
            // cleared.
            long targetId = activeMountId;

            var clearStatePacket = new Packet(130004, GetOwnerId(), StringTable.Text17());
            clearStatePacket.PutInt(0);
            clearStatePacket.PutInt(0);
            clearStatePacket.PutLong(0L);
            clearStatePacket.PutInt(0);
            clearStatePacket.PutByte(0);

            var ownerStatePacket = new Packet(130004, GetOwnerId(), StringTable.Text17());
            ownerStatePacket.PutInt(0);
            ownerStatePacket.PutInt(5);
            ownerStatePacket.PutLong(GetOwnerId());
            ownerStatePacket.PutInt(0);
            ownerStatePacket.PutByte(0);
            ownerStatePacket.PutByte(0);
            ownerStatePacket.PutByte(0);

            var mountStatePacket = new Packet(130004, activeMountId, StringTable.Text17());
            mountStatePacket.PutInt(0);
            mountStatePacket.PutInt(1);
            mountStatePacket.PutLong(activeMountId);
            mountStatePacket.PutInt(32);
            mountStatePacket.PutByte(0);
            mountStatePacket.PutByte(0);
            mountStatePacket.PutByte(0);

            var ownerCancelPacket = new Packet(28002, GetOwnerId(), StringTable.Text17());
            ownerCancelPacket.PutInt(21);
            ownerCancelPacket.PutInt(1);
            ownerCancelPacket.PutByte(0);
            ownerCancelPacket.PutShort(0);

            // Unlike the reply in OnDismountTrigger, this one also carries the mount id.
            var replyPacket = new Packet(packet.Op + 1, GetOwnerId(), StringTable.Text17());
            replyPacket.PutByte(1);
            replyPacket.PutLong(activeMountId);

            dispatcher.AddContinuation(() =>
            {
                MessageSender.SendToClient(clearStatePacket);
                MessageSender.SendToClient(ownerStatePacket);
                MessageSender.SendToClient(mountStatePacket);
                MessageSender.SendToClient(ownerCancelPacket);
                MessageSender.SendToClient(replyPacket);
            });

            if (dispatcher.IsReady())
            {
                dispatcher.RunContinuations();
                activeMountId = 0;
                return;
            }

            // For a real client packet, handlers for 28002, the reply Op, 26034, 26004 and 28722
            // are registered with true.
            GetHandlerRegistries().Server().Add(28002, OnCancelAfterMount, true);
            GetHandlerRegistries().Server().Add(packet.Op + 1, OnMountDropdownClosed, true);
            GetHandlerRegistries().Server().Add(26034, OnDismountCheck, true);
            // For the player's packets, skips a byte, reads two ints, marks the packet completed,
            // and sends the client a 26004 addressed to targetId with byte 0 and the same two
            // ints.
            GetHandlerRegistries().Server().Add(26004, (reply, replyDispatcher) =>
            {
                if (reply.Id != GetOwnerId())
                    return;

                reply.GetByte();
                int first = reply.GetInt(StringTable.Text17());
                int second = reply.GetInt(StringTable.Text17());
                replyDispatcher.SetCompleted(true);

                var ackPacket = new Packet(26004, targetId, StringTable.Text17());
                ackPacket.PutByte(0);
                ackPacket.PutInt(first);
                ackPacket.PutInt(second);
                MessageSender.SendToClient(ackPacket);
            }, true);
            GetHandlerRegistries().Server().Add(28722, OnTravelResend, true);
        }
    }

    /// <summary>
    /// The fields before the id are read only to advance the packet, so their order must match the
    /// packet layout; a packet whose first bool is false leaves ownerId unchanged.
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

    private void OnCancelAfterDismount(Packet packet, IConnection dispatcher)
    {
        // A packet for the pending mount is marked Active; a packet for the player is also marked
        // completed.
        if (packet.Id == activeMountId)
        {
            dispatcher.SetResult(ConnectionMode.Active);
        }
        
        if (packet.Id != GetOwnerId()) return;

        dispatcher.SetCompleted(true);
        dispatcher.SetResult(ConnectionMode.Active);
    }

    /// <summary>
    /// A 130001 whose first bool is false runs OnMountMenuOpen with a locally built 130002 and a
    /// ready context. awaitingResponse is cleared in every case.
    /// </summary>
    private void OnDismountDropdownClosed(Packet packet, IConnection dispatcher)
    {
        // The Op check is needed because this handler is registered under the trigger's Op plus
        // one: 130000 gives 130001, while 42081 gives 42082, which skips this branch.
        if (packet.Op==130001 && !packet.GetBool())
        {
            var menuRequest = new Packet(130002, GetOwnerId(), StringTable.Text17());
            var readyContext = new PacketContext(this, LogLevel.None);
            readyContext.SetReady(true);
            OnMountMenuOpen(menuRequest, readyContext);
        }
        awaitingResponse = false;
        
        dispatcher.SetCompleted(true);
        dispatcher.SetResult(ConnectionMode.Active);
    }

    private void OnCancelAfterMount(Packet packet, IConnection dispatcher)
    {
        if (packet.Id == activeMountId)
        {
            dispatcher.SetResult(ConnectionMode.Active);
        }
        
        if (packet.Id != GetOwnerId()) return;

        dispatcher.SetCompleted(true);
        dispatcher.SetResult(ConnectionMode.Active);
    }

    private void OnMountDropdownClosed(Packet packet, IConnection dispatcher)
    {
        // Clears both awaitingResponse and activeMountId, so the next trigger starts from a clean
        // state.
        awaitingResponse = false;
        
        dispatcher.SetCompleted(true);
        dispatcher.SetResult(ConnectionMode.Active);
        
        activeMountId = 0; // Full reset for the next action
    }
    
    private void OnDismountCheck(Packet packet, IConnection dispatcher)
    {
        // Packets for other ids pass through untouched.
        if (packet.Id != GetOwnerId()) return;
        
        dispatcher.SetCompleted(true);
        dispatcher.SetResult(ConnectionMode.Active);
    }
    
    private void OnTravelResend(Packet packet, IConnection dispatcher)
    {
        // As in OnDismountCheck, only packets for the player are marked completed and Active.
        if (packet.Id != GetOwnerId()) return;
        
        dispatcher.SetCompleted(true);
        dispatcher.SetResult(ConnectionMode.Active);
    }
}
