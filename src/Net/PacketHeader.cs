namespace App.Net;

internal enum HeaderKind : byte
{
    Plain = 0,
    Checksum = 1,
}

internal interface IPacketHeader
{
}

/// <summary>
/// A frame's header: its kind, its length (header and payload) and the encrypted and raw flags.
/// </summary>
internal class PacketHeader : IPacketHeader
{
    public const int Size = 6;

    public HeaderKind Kind { get; set; }
    public int Length { get; set; }
    public bool IsEncrypted { get; set; }
    public bool IsRaw { get; set; }

    public bool IsChecked
    {
        get => Kind == HeaderKind.Checksum;
        set => Kind = value ? HeaderKind.Checksum : HeaderKind.Plain;
    }

    public static PacketHeader CreateDefault() => new();
}

/// <summary>
/// Masks the six header bytes of a frame with a key made from the seed, one key per direction.
/// The mask is an exclusive or, so the same call masks and unmasks.
/// </summary>
internal class HeaderCodec
{
    private readonly byte[] _toServerKey;
    private readonly byte[] _toClientKey;

    public HeaderCodec(uint seed)
    {
        _toServerKey = BitConverter.GetBytes(seed * 0x9E3779B97F4A7C15UL);
        _toClientKey = BitConverter.GetBytes(seed * 0xC2B2AE3D27D4EB4FUL);
    }

    public void Apply(byte[] header, bool toServer)
    {
        byte[] key = toServer ? _toServerKey : _toClientKey;
        for (int i = 0; i < PacketHeader.Size; i++)
            header[i] ^= key[i];
    }
}
