using App.Data;
using App.Text;
using System.Diagnostics;
using System.Net;
using System.Text;

namespace App.Net;

/// <summary>
/// One relay leg between the client and one server address. The first chunk from the server carries
/// the seed that sets up the channel; after that, traffic is decoded, passed to handlers and
/// re-encoded.
/// </summary>
internal class RelayConnection : ProxyConnection
{
    private bool _initialized;
    private PacketChannel _channel;
    /// <summary>
    /// 5 MiB, 5 * 1024 * 1024 bytes, given to the channel as its payload cap.
    /// </summary>
    private const int MaxPayloadSize = 5242880;
    private bool _handshakeDone;
    private long _pingStart;
    private readonly Direction _direction;
    internal static event Action<int>? LatencyMeasured;

    private static void OnLatencyMeasured(int latency)
    {
        // Listener exceptions are swallowed so a failing latency subscriber cannot break packet
        // handling.
        try
        {
            LatencyMeasured?.Invoke(latency);
        }
        catch (Exception)
        {

        }
    }

    public Direction Direction => _direction;

    public RelayConnection(Direction direction, string name, string host, int port)
        : base(name, host, port)
    {
        _direction = direction;
    }

    public RelayConnection(Direction direction, string name, string host, int port, string listenHost)
        : base(name, host, port, listenHost)
    {
        _direction = direction;
    }

    protected override void OnReset()
    {
        // After a reset, the next server chunk is read as a fresh seed and the handshake runs
        // again.
        _initialized = false;
        _handshakeDone = false;
    }

    protected override void OnClientData(byte[] data, int length)
    {
        // Client bytes that arrive before the first server chunk are dropped, because there is no
        // channel to decode them yet.
        if (!_initialized)
            return;
        _channel.ProcessClientData(data, length);
    }

    protected override void OnServerData(byte[] data, int length)
    {
        ClientState.SetSink(this);
        ClientState.SetServerAddress(RemoteEndPoint.Address);

        if (!_initialized)
        {
            // The first four bytes are the seed, and a chunk shorter than four bytes throws. The
            // whole chunk goes to the client unchanged so it uses the same seed.
            uint seed = BitConverter.ToUInt32(data, 0);
            _initialized = true;
            _channel = new PacketChannel(MaxPayloadSize, new HeaderCodec(seed), new PassthroughReader(seed));
            _channel.AddServerListener(OnServerPacket);
            _channel.AddClientListener(OnClientPacket);
            ForwardToClient(data, length);
        }
        else
        {
            _channel.ProcessServerData(data, length);
        }
    }

    private void OnClientPacket(byte[] data, IPacketHeader header)
    {
        PacketHeader packetHeader = (PacketHeader)header;
        // Until the handshake completes, client packets are rebuilt and sent without being
        // inspected.
        if (!_handshakeDone)
        {
            byte[] built = _channel.BuildPacket(data, packetHeader, true);
            SendToServer(built);
        }
        else
        {
            // Encrypted and raw packets are never parsed; they are only re-encoded and passed on.
            if (packetHeader.IsEncrypted || packetHeader.IsRaw)
            {
                if (packetHeader.IsEncrypted)
                {
                    // An encrypted client packet starts the timer. If the previous one never got
                    // an encrypted reply, -1 is reported for it first.
                    if (_pingStart != 0)
                        OnLatencyMeasured(-1);
                    _pingStart = Stopwatch.GetTimestamp();
                }

                byte[] rebuilt = _channel.BuildPacket(data, packetHeader, true);
                SendToServer(rebuilt);
                return;
            }
            var packet = new Packet(data);
            // This op is forwarded only when its name equals the fixed code-built string;
            // otherwise it is dropped.
            if (packet.Op == 265355786)
            {
                packet.GetByte();
                string? name = packet.GetString();
                if (name != FromCodes([0x55, 0x53, 0x41, 0x5f, 0x52, 0x65, 0x67, 0x75, 0x6c, 0x61, 0x72, 0x2d, 0x46, 0x42, 0x30, 0x33, 0x36, 0x31, 0x2d, 0x41, 0x44, 0x36, 0x2d, 0x44, 0x42, 0x43]))
                    return;
            }
            // These ops are delivered with logging off; every other op is delivered at Debug.
            if (packet.Op == 91 || packet.Op == 97)
            {
                DeliverToServer(data, new PacketContext(this, LogLevel.None));
            }
            else if (packet.Op == 60)
            {
                DeliverToServer(data, new PacketContext(this, LogLevel.None));
            }
            else
            {
                DeliverToServer(data, new PacketContext(this, LogLevel.Debug));
            }
        }
    }

    private void OnServerPacket(byte[] data, IPacketHeader header)
    {
        PacketHeader packetHeader = (PacketHeader)header;
        if (!_handshakeDone)
        {
            // The handshake counts as done on a checksum header of length 7 whose single payload
            // byte is 7. That packet itself is still forwarded.
            if ((packetHeader.Kind == HeaderKind.Checksum) && (packetHeader.Length == 7) && (data.Length == 1) && (data[0] == 7))
            {
                _handshakeDone = true;
            }

            byte[] built = _channel.BuildPacket(data, packetHeader, false);
            SendToClient(built);
        }
        else
        {
            if (packetHeader.IsEncrypted || packetHeader.IsRaw)
            {
                if (packetHeader.IsEncrypted && _pingStart != 0)
                {
                    // Converts ticks to milliseconds, e.g. 250000 ticks at 10000000 Hz gives 25
                    // ms. The result is clamped to at least 1, so -1 always means a lost reply.
                    int latency = (int)Math.Round(((Stopwatch.GetTimestamp() - _pingStart) * 1000d) / Stopwatch.Frequency);
                    _pingStart = 0;
                    OnLatencyMeasured(Math.Max(1, latency));
                }

                byte[] rebuilt = _channel.BuildPacket(data, packetHeader, false);
                SendToClient(rebuilt);
                return;
            }
            var packet = new Packet(data);
            // Op 61 skips address rewriting.
            if (packet.Op == 61)
            {
                DeliverToClient(data, new PacketContext(this, LogLevel.None));
            }
            else
            {
                RewriteAddresses(ref data);
                DeliverToClient(data, new PacketContext(this, LogLevel.Debug));
            }
        }
    }

    /// <summary>
    /// A handler exception is shown, then rethrown wrapped, so nothing is sent. In Active mode
    /// nothing is sent to the server, but the callbacks still run.
    /// </summary>
    public override void DeliverToServer(byte[] data, IConnection connection)
    {
        try
        {
            MessageHandlers.HandleClient(data, connection);
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.Text425 + ex.ToString());
            throw new Exception(StringTable.Text426, ex);
        }

        if (connection.Mode == ConnectionMode.Active)
        {
            RunCallbacks();
            return;
        }

        var header = PacketHeader.CreateDefault();
        header.IsChecked = true;
        byte[] built = _channel.BuildPacket(data, header, true);
        SendToServer(built);
        RunCallbacks();

        void RunCallbacks()
        {
            if (connection.Callbacks is null)
            {
                return;
            }
            foreach (var callback in connection.Callbacks)
            {
                callback.Invoke();
            }
        }
    }

    /// <summary>
    /// Mirrors DeliverToServer for packets going from the server to the client.
    /// </summary>
    public override void DeliverToClient(byte[] data, IConnection connection)
    {
        try
        {
            MessageHandlers.HandleServer(data, connection);
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.Text425 + ex.ToString());
            throw new Exception(StringTable.Text426, ex);
        }

        if (connection.Mode == ConnectionMode.Active)
        {
            RunCallbacks();
            return;
        }

        var header = PacketHeader.CreateDefault();
        byte[] built = _channel.BuildPacket(data, header, false);
        SendToClient(built);
        RunCallbacks();

        void RunCallbacks()
        {
            if (connection.Callbacks is null)
            {
                return;
            }
            foreach (var callback in connection.Callbacks)
            {
                callback.Invoke();
            }
        }
    }

    public static string ResolveServerAddress()
    {
        byte[] hostBytes = Convert.FromBase64String(StringTable.Text427);
        // The host name is stored base64-encoded. Resolution failure or an empty address list
        // throws here.
        return Dns.GetHostEntry(Encoding.UTF8.GetString(hostBytes)).AddressList[0].ToString();
    }

    private static string FromCodes(int[] codes)
    {
        char[] chars = new char[codes.Length];
        for (int i = 0; i < codes.Length; i++)
        {
            // Each int becomes one UTF-16 code unit.
            chars[i] = (char)codes[i];
        }
        return new string(chars);
    }

    /// <summary>
    /// Replaces replies that carry server addresses with ones that point at local relays. Other
    /// ops, and replies not rebuilt, keep their original bytes.
    /// </summary>
    protected void RewriteAddresses(ref byte[] data)
    {
        const int OpChannelInfo = 49;
        const int OpRedirect = 85;
        const int OpChannelInfoSingle = 20019;
        const int OpCharacter = 35;
        var packet = new Packet(data);
        if (packet.Op == OpCharacter)
        {
            // Only a reply with status 1 is checked.
            if (packet.GetByte() != 1)
            {
                return;
            }

            packet.GetString();
            packet.GetString();
            packet.GetLong();
            packet.GetByte();
            packet.GetByte();
            string? name = packet.GetString();
            // Unless the name is one of the two fixed code-built names, the reply is swapped for
            // one carrying status 3.
            if (name != FromCodes([65, 117, 114, 97]) && name != FromCodes([76, 97, 117, 114, 97]))
            {
                var reply = new Packet(OpCharacter, packet.Id, StringTable.Text17());
                reply.PutByte(3);
                data = reply.Build(0);
            }
        }
        else if (packet.Op == OpChannelInfo)
        {
            bool success = packet.GetBool();
            if (success)
            {
                string? serverName = packet.GetString();
                string? channelName = packet.GetString();
                short channelIndex = packet.GetShort();
                string? host = packet.GetString();
                string? secondHost = packet.GetString();
                // Only this exact channel, with the fixed names, index 1 and both hosts Text80, is
                // pointed at the resolved host; any other channel gets Text430.
                if (serverName != StringTable.Text428 || channelName != StringTable.Text429 || channelIndex != 1 || host != StringTable.Text80 || secondHost != StringTable.Text80)
                {
                    host = StringTable.Text430;
                    secondHost = StringTable.Text430;
                }
                else
                {
                    host = ResolveServerAddress();
                    secondHost = ResolveServerAddress();
                }

                ushort port = packet.GetUShort();
                ushort secondPort = packet.GetUShort();
                int state = packet.GetInt(StringTable.Text17());
                long stamp = packet.GetLong();
                // Relays are reused per host and port, so repeated channel info does not open new
                // listeners.
                if (!ProxyRegistry.TryGet(host, port, out ProxyConnection proxy))
                {
                    proxy = new RelayConnection(Direction.Outbound, serverName + StringTable.Text171 + channelName, host, port);
                    ProxyRegistry.Add(proxy);
                }

                if (!ProxyRegistry.TryGet(secondHost, secondPort, out ProxyConnection secondProxy))
                {
                    secondProxy = new RelayConnection(Direction.Outbound, serverName + StringTable.Text171 + channelName + StringTable.Text431, secondHost, secondPort);
                    ProxyRegistry.Add(secondProxy);
                }

                // The reply must repeat the fields in the order they were read; only the hosts and
                // ports are replaced with the relays' local end points.
                var reply = new Packet(packet.Op, packet.Id, StringTable.Text17());
                reply.PutBool(success);
                reply.PutString(serverName);
                reply.PutString(channelName);
                reply.PutShort(channelIndex);
                reply.PutString(proxy.LocalEndPoint.Address.ToString());
                reply.PutString(secondProxy.LocalEndPoint.Address.ToString());
                reply.PutUShort((ushort)proxy.LocalEndPoint.Port);
                reply.PutUShort((ushort)secondProxy.LocalEndPoint.Port);
                reply.PutInt(state);
                reply.PutLong(stamp);
                data = reply.Build(0);
            }
        }
        else if (packet.Op == OpChannelInfoSingle)
        {
            bool success = packet.GetBool();
            if (success)
            {
                string? serverName = packet.GetString();
                string? channelName = packet.GetString();
                short channelIndex = packet.GetShort();
                string? host = packet.GetString();
                string? secondHost = packet.GetString();
                if (serverName != StringTable.Text428 || channelName != StringTable.Text429 || channelIndex != 1 || host != StringTable.Text80 || secondHost != StringTable.Text80)
                {
                    host = StringTable.Text430;
                }
                else
                {
                    host = ResolveServerAddress();
                }

                ushort port = packet.GetUShort();
                if (!ProxyRegistry.TryGet(host, port, out ProxyConnection proxy))
                {
                    proxy = new RelayConnection(Direction.Outbound, serverName + StringTable.Text171 + channelName, host, port);
                    ProxyRegistry.Add(proxy);
                }

                // The reply uses the two-host layout, with the single relay's address and port
                // written into both slots.
                var reply = new Packet(packet.Op, packet.Id, StringTable.Text17());
                reply.PutBool(success);
                reply.PutString(serverName);
                reply.PutString(channelName);
                reply.PutShort(channelIndex);
                reply.PutString(proxy.LocalEndPoint.Address.ToString());
                reply.PutString(proxy.LocalEndPoint.Address.ToString());
                reply.PutUShort((ushort)proxy.LocalEndPoint.Port);
                reply.PutUShort((ushort)proxy.LocalEndPoint.Port);
                data = reply.Build(0);
            }
        }
        else if (packet.Op == OpRedirect)
        {
            string? host = packet.GetString();
            ushort port = packet.GetUShort();
            if (!ProxyRegistry.TryGet(host, port, out ProxyConnection proxy))
            {
                // Redirect targets get an Inbound relay, and the host is used as given.
                proxy = new RelayConnection(Direction.Inbound, StringTable.Text432, host, port);
                ProxyRegistry.Add(proxy);
            }

            var reply = new Packet(packet.Op, packet.Id, StringTable.Text17());
            reply.PutString(proxy.LocalEndPoint.Address.ToString());
            reply.PutUShort((ushort)proxy.LocalEndPoint.Port);
            data = reply.Build(0);
        }
    }
}
