using App.Data;
using App.Net;
using App.Text;
using System.Net;
using Xunit;
using static TestRelay;

public class RelayTests : PluginTestBase
{
    [Fact]
    public void RelayPassesSeedHandshakeAndPacketsToHandlers()
    {
        var line = Open();
        var handlers = Register(new ClientHandler()).GetHandlerRegistries();
        var seen = new List<int>();
        handlers.Client().Add(1000, (packet, _) => seen.Add(packet.GetInt("n")), false);
        // The result Active set here is what keeps 1001 from being delivered, as the check on the
        // next op shows.
        handlers.Server().Add(1001, (_, context) => context.SetResult(ConnectionMode.Active), false);
        int latency = 0;
        RelayConnection.LatencyMeasured += measured => latency = measured;

        Packet request = Make(1000, Owner, 5);
        line.Client.Send(request);
        // The forwarded packet equals the built one byte for byte.
        Assert.Equal(request.Build(0), line.Server.WaitFor(1000));
        Assert.Equal(new[] { 5 }, seen);

        line.Server.Send(Make(1001, Owner));
        line.Server.Send(Make(1002, Owner));
        // 1001 never reaches the client; the next packet it gets is 1002.
        Assert.Equal(1002, NextOp(line.Client));

        line.Client.Send([9, 9], new PacketHeader { IsEncrypted = true });
        // WaitFor(0) takes the next encrypted frame, and its payload crosses unchanged in each
        // direction.
        Assert.Equal(new byte[] { 9, 9 }, line.Server.WaitFor(0));
        line.Server.Send([8], new PacketHeader { IsEncrypted = true });
        Assert.Equal(new byte[] { 8 }, line.Client.WaitFor(0));
        // By now the relay has measured at least one round trip of 1 ms or more.
        Assert.True(latency >= 1);
    }

    [Fact]
    public void AddressRepliesPointAtLocalRelays()
    {
        var line = Open();
        string resolved = RelayConnection.ResolveServerAddress();
        var channel = new TestRelay(IPAddress.Parse(resolved));

        // The named channel goes to the resolved host, through a relay that is reused and reachable.
        for (int i = 0; i < 2; i++)
        {
            line.Server.Send(ChannelInfo(StringTable.Text428, channel.Port));
            var reply = new Packet(line.Client.WaitFor(49));
            Assert.True(reply.GetBool());
            Assert.Equal(StringTable.Text428, reply.GetString());
            reply.GetString();
            reply.GetShort();
            // The host and port in the rewritten reply are the relay's local endpoint, not the
            // channel's own address.
            var endPoint = new IPEndPoint(IPAddress.Parse(reply.GetString()), 0);
            reply.GetString();
            endPoint.Port = reply.GetUShort();
            reply.GetUShort();
            Assert.Equal((0, Owner), (reply.GetInt("state"), reply.GetLong()));
            Assert.True(ProxyRegistry.TryGet(resolved, channel.Port, out var relay));
            Assert.Equal(relay.LocalEndPoint, endPoint);
        }
        ProxyRegistry.TryGet(resolved, channel.Port, out var channelRelay);
        // Connecting the channel's client to that relay reaches the channel's server, and a packet
        // from the server comes back through it.
        channel.Connect(channelRelay.LocalEndPoint);
        channel.Server.Send(Make(5, Owner));
        Assert.Equal(5, NextOp(channel.Client));

        // Any other channel is pointed at Text430.
        line.Server.Send(ChannelInfo("other", 2));
        line.Client.WaitFor(49);
        // A channel not named Text428 gets a relay registered for Text430 at the port it gave.
        Assert.True(ProxyRegistry.TryGet(StringTable.Text430, 2, out _));

        // 20019 names one relay in both slots.
        line.Server.Send(Make(20019, Owner, true, StringTable.Text428, StringTable.Text429, (short)1, StringTable.Text80, StringTable.Text80, (ushort)3));
        var single = new Packet(line.Client.WaitFor(20019));
        single.GetBool();
        single.GetString();
        single.GetString();
        single.GetShort();
        // Both host slots of 20019 carry the same rewritten host, and both port slots carry the
        // one relay's port.
        Assert.Equal(single.GetString(), single.GetString());
        Assert.True(ProxyRegistry.TryGet(resolved, 3, out var singleRelay));
        Assert.Equal((singleRelay.LocalEndPoint.Port, singleRelay.LocalEndPoint.Port), (single.GetUShort(), single.GetUShort()));

        // 85 keeps its host as given.
        line.Server.Send(Make(85, Owner, "redirect.test", (ushort)4));
        var redirect = new Packet(line.Client.WaitFor(85));
        redirect.GetString();
        // For 85 the relay is keyed by the host exactly as sent, and only the port in the reply is
        // rewritten.
        Assert.True(ProxyRegistry.TryGet("redirect.test", 4, out var redirectRelay));
        Assert.Equal(redirectRelay.LocalEndPoint.Port, redirect.GetUShort());
    }

    [Fact]
    public void LoginReplyWithAnotherNameIsRefusedAndAnotherIdentDropped()
    {
        var line = Open();

        line.Server.Send(Make(35, Owner, (byte)1, "account", "server", Owner, (byte)0, (byte)0, "someone"));
        var reply = new Packet(line.Client.WaitFor(35));
        // A login reply naming "someone" reaches the client as status 3, with no fields after it.
        Assert.Equal(3, reply.GetByte());
        Assert.Throws<PacketException>(() => reply.GetString());
        Packet failed = Make(35, Owner, (byte)2);
        line.Server.Send(failed);
        // A reply with status 2 carries no name and passes through unchanged.
        Assert.Equal(failed.Build(0), line.Client.WaitFor(35));

        line.Client.Send(Make(265355786, Owner, (byte)0, "someone"));
        line.Client.Send(Make(5, Owner));
        // The 265355786 packet naming "someone" never reaches the server: the next op the server
        // sees is 5.
        Assert.Equal(5, NextOp(line.Server));
    }
}
