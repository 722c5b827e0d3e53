// Shared by the stand-ins for the game's servers and client: one end of a framed connection, which
// prints every frame it sends and receives with the time to the millisecond.
using App.Net;
using System.Collections.Concurrent;
using System.Net.Sockets;

internal class Frames
{
    private readonly NetworkStream _stream;
    private readonly PacketChannel _channel;
    private readonly bool _toServer;
    private readonly TextWriter _log;
    private readonly string _name;
    private readonly object _sendLock = new();

    public BlockingCollection<(byte[] Payload, PacketHeader Header)> Received { get; } = new();

    /// <summary>
    /// The server end sends the seed; the client end reads it first.
    /// </summary>
    public Frames(TcpClient socket, uint seed, bool isServer, TextWriter log, string name)
    {
        _stream = socket.GetStream();
        _toServer = !isServer;
        _log = log;
        _name = name;
        byte[] seedBytes = BitConverter.GetBytes(seed);
        if (isServer)
            _stream.Write(seedBytes, 0, 4);
        else
            for (int read = 0, n; read < 4; read += n)
            {
                if ((n = _stream.Read(seedBytes, read, 4 - read)) == 0)
                    throw new EndOfStreamException();
            }
        seed = BitConverter.ToUInt32(seedBytes, 0);
        _channel = new PacketChannel(5 << 20, new HeaderCodec(seed), new PassthroughReader(seed));
        _channel.AddServerListener(OnFrame);
        _channel.AddClientListener(OnFrame);
        new Thread(Pump) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Reads until the other end closes; frames go to Received.
    /// </summary>
    private void Pump()
    {
        var buffer = new byte[65536];
        int read;
        try
        {
            while ((read = _stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (_toServer)
                    _channel.ProcessServerData(buffer, read);
                else
                    _channel.ProcessClientData(buffer, read);
            }
        }
        catch (IOException)
        {
        }
        Received.CompleteAdding();
    }

    public void Send(byte[] payload, PacketHeader header)
    {
        lock (_sendLock)
        {
            Log("sent", payload, header);
            byte[] frame = _channel.BuildPacket(payload, header, _toServer);
            _stream.Write(frame, 0, frame.Length);
        }
    }

    public void Send(Packet packet) => Send(packet.Build(0), new PacketHeader { IsChecked = true });

    /// <summary>
    /// The next frame with this op (0: the next encrypted one); the frames before it are passed.
    /// </summary>
    public byte[] WaitFor(int op)
    {
        while (Received.TryTake(out var frame, 10000))
        {
            if (frame.Header.IsEncrypted ? op == 0 : op == PacketOf(frame.Payload, frame.Header)?.Op)
                return frame.Payload;
        }
        throw new TimeoutException($"{_name}: no frame of op {op}");
    }

    private void OnFrame(byte[] payload, IPacketHeader header)
    {
        Log("received", payload, (PacketHeader)header);
        Received.Add((payload, (PacketHeader)header));
    }

    private void Log(string what, byte[] payload, PacketHeader header)
    {
        Packet? packet = PacketOf(payload, header);
        string frame = packet is null
            ? $"{header.Kind} frame, {payload.Length} bytes{(header.IsEncrypted ? ", encrypted" : "")}"
            : $"op {packet.Op} id {packet.Id}, {payload.Length} bytes";
        lock (_log)
            _log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {_name} {what} {frame}");
    }

    /// <summary>
    /// The packet a frame holds; none for an encrypted frame or one shorter than a packet's op and id.
    /// </summary>
    private static Packet? PacketOf(byte[] payload, PacketHeader header) =>
        header.IsEncrypted || payload.Length < 12 ? null : new Packet(payload);
}
