/*
 * Turns the relay's raw reads into whole frames and builds the frames it sends. Each direction has
 * its own byte buffer and its own listener list. Process appends a chunk, unmasks a copy of the
 * header with the codec key for that direction, checks the length, waits until the whole frame is
 * buffered, checks the checksum, passes an encrypted payload through the reader and then calls
 * each listener. BuildPacket goes the other way and masks only the six header bytes.
 */
using App.Data;

namespace App.Net;

/// <summary>
/// Enqueue sees the payloads of outgoing encrypted frames and Dequeue the payloads of incoming
/// ones. Measure says how many trailing bytes to cut after Dequeue.
/// </summary>
internal interface IPacketReader
{
    void Enqueue(byte[] data);
    void Dequeue(byte[] data);
    int Measure(byte[] data);
}

/// <summary>
/// Cuts the byte streams of both directions into frames and builds frames to send. A frame is a
/// masked six-byte header, [kind, flags, checksum, length as 24-bit little-endian], then the
/// payload. Flags: 1 encrypted, 2 raw. The checksum of a Checksum frame is the sum of the payload
/// bytes, mod 256.
/// </summary>
internal class PacketChannel
{
    private const byte EncryptedFlag = 1;
    private const byte RawFlag = 2;

    private readonly int _maxPayload;
    private readonly HeaderCodec _codec;
    private readonly IPacketReader _reader;
    private readonly List<Action<byte[], IPacketHeader>> _serverListeners = new();
    private readonly List<Action<byte[], IPacketHeader>> _clientListeners = new();
    private readonly List<byte> _serverBuffer = new();
    private readonly List<byte> _clientBuffer = new();

    public PacketChannel(int maxPayload, HeaderCodec codec, IPacketReader reader)
    {
        _maxPayload = maxPayload;
        _codec = codec;
        _reader = reader;
    }

    public void AddServerListener(Action<byte[], IPacketHeader> listener) => _serverListeners.Add(listener);
    public void AddClientListener(Action<byte[], IPacketHeader> listener) => _clientListeners.Add(listener);

    public void ProcessServerData(byte[] data, int length) => Process(_serverBuffer, data, length, false, _serverListeners);
    /// <summary>
    /// Client bytes travel toward the server, so they are unmasked with the to-server key, and
    /// server bytes with the to-client key.
    /// </summary>
    public void ProcessClientData(byte[] data, int length) => Process(_clientBuffer, data, length, true, _clientListeners);

    public byte[] BuildPacket(byte[] payload, PacketHeader header, bool toServer)
    {
        // The reader works on the payload array before the checksum is taken, so the checksum
        // covers whatever the reader leaves in that array.
        if (header.IsEncrypted)
            _reader.Enqueue(payload);
        int length = PacketHeader.Size + payload.Length;
        byte[] frame = new byte[length];
        frame[0] = (byte)header.Kind;
        frame[1] = (byte)((header.IsEncrypted ? EncryptedFlag : 0) | (header.IsRaw ? RawFlag : 0));
        frame[2] = header.IsChecked ? Checksum(payload) : (byte)0;
        // The length counts the header too: a 10-byte payload gives 16, stored as the bytes 16, 0,
        // 0.
        frame[3] = (byte)length;
        frame[4] = (byte)(length >> 8);
        frame[5] = (byte)(length >> 16);
        // The mask goes on before the payload is copied in, since the codec touches only the first
        // six bytes.
        _codec.Apply(frame, toServer);
        payload.CopyTo(frame, PacketHeader.Size);
        return frame;
    }

    /// <summary>
    /// Buffers what arrives and hands each whole frame to the listeners; a frame may come in
    /// pieces, and one chunk may hold several.
    /// </summary>
    private void Process(List<byte> buffer, byte[] data, int length, bool toServer, List<Action<byte[], IPacketHeader>> listeners)
    {
        buffer.AddRange(data.Take(length));
        while (buffer.Count >= PacketHeader.Size)
        {
            // A copy is unmasked, not the buffer. An incomplete frame stays buffered, and its
            // header is unmasked again on the next call.
            byte[] head = buffer.GetRange(0, PacketHeader.Size).ToArray();
            _codec.Apply(head, toServer);
            var header = new PacketHeader
            {
                Kind = (HeaderKind)head[0],
                IsEncrypted = (head[1] & EncryptedFlag) != 0,
                IsRaw = (head[1] & RawFlag) != 0,
                Length = head[3] | (head[4] << 8) | (head[5] << 16),
            };
            // A length below 6 would remove fewer bytes than the header holds, so it is rejected
            // before any byte is taken.
            if (header.Length < PacketHeader.Size || header.Length - PacketHeader.Size > _maxPayload)
                throw new PacketException($"frame length {header.Length} is outside {PacketHeader.Size} to {_maxPayload + PacketHeader.Size}");
            // The partial frame stays in the buffer until a later chunk completes it.
            if (buffer.Count < header.Length)
                return;

            byte[] payload = buffer.GetRange(PacketHeader.Size, header.Length - PacketHeader.Size).ToArray();
            buffer.RemoveRange(0, header.Length);
            // The frame has already left the buffer, so a mismatch discards it along with the
            // exception.
            if (header.IsChecked && Checksum(payload) != head[2])
                throw new PacketException($"checksum {head[2]} does not match the payload's {Checksum(payload)}");
            if (header.IsEncrypted)
            {
                _reader.Dequeue(payload);
                payload = payload.Take(payload.Length - _reader.Measure(payload)).ToArray();
            }

            foreach (var listener in listeners)
                listener(payload, header);
        }
    }

    private static byte Checksum(byte[] payload)
    {
        int sum = 0;
        foreach (byte value in payload)
            sum += value;
        // The cast keeps the sum mod 256: the bytes 200 and 100 sum to 300, which gives 44.
        return (byte)sum;
    }
}
