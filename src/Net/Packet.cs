using App.Data;
using System.Text;

namespace App.Net;

/// <summary>
/// A decoded message: op (int32) and id (int64), then typed elements, each a type byte and its
/// value. Readers take the next element in order; writers append after the last one.
/// </summary>
public class Packet
{
    private const int HeaderSize = 12;
    private const byte ByteType = 1;
    private const byte ShortType = 2;
    private const byte IntType = 3;
    private const byte LongType = 4;
    private const byte StringType = 5;

    private readonly string _name;
    private readonly MemoryStream _body = new();
    private int _position;

    public int Op { get; }
    public long Id { get; }

    public Packet(byte[] data) : this(BitConverter.ToInt32(data, 0), BitConverter.ToInt64(data, 4), string.Empty)
    {
        _body.Write(data, HeaderSize, data.Length - HeaderSize);
    }

    /// <summary>
    /// The name appears only in the messages of a failed read.
    /// </summary>
    public Packet(int op, long id, string name)
    {
        Op = op;
        Id = id;
        _name = name;
    }

    public byte GetByte() => _body.GetBuffer()[Take(ByteType, 1, nameof(GetByte))];
    public bool GetBool() => GetByte() != 0;
    public short GetShort() => BitConverter.ToInt16(_body.GetBuffer(), Take(ShortType, 2, nameof(GetShort)));
    public ushort GetUShort() => (ushort)GetShort();
    public int GetInt(string name) => BitConverter.ToInt32(_body.GetBuffer(), Take(IntType, 4, name));
    public long GetLong() => BitConverter.ToInt64(_body.GetBuffer(), Take(LongType, 8, nameof(GetLong)));

    public string GetString()
    {
        int length = BitConverter.ToInt32(_body.GetBuffer(), Take(StringType, 4, nameof(GetString)));
        return Encoding.UTF8.GetString(_body.GetBuffer(), Take(length, nameof(GetString)), length);
    }

    public void PutByte(byte value) => Put(ByteType, [value]);
    public void PutBool(bool value) => PutByte(value ? (byte)1 : (byte)0);
    public void PutShort(short value) => Put(ShortType, BitConverter.GetBytes(value));
    public void PutUShort(ushort value) => PutShort((short)value);
    public void PutInt(int value) => Put(IntType, BitConverter.GetBytes(value));
    public void PutLong(long value) => Put(LongType, BitConverter.GetBytes(value));

    public void PutString(string? value)
    {
        byte[] text = Encoding.UTF8.GetBytes(value ?? string.Empty);
        Put(StringType, BitConverter.GetBytes(text.Length));
        _body.Write(text, 0, text.Length);
    }

    /// <summary>
    /// The packet's bytes, after offset empty bytes.
    /// </summary>
    public byte[] Build(int offset)
    {
        byte[] data = new byte[offset + HeaderSize + _body.Length];
        BitConverter.GetBytes(Op).CopyTo(data, offset);
        BitConverter.GetBytes(Id).CopyTo(data, offset + 4);
        Array.Copy(_body.GetBuffer(), 0, data, offset + HeaderSize, _body.Length);
        return data;
    }

    private void Put(byte type, byte[] value)
    {
        _body.WriteByte(type);
        _body.Write(value, 0, value.Length);
    }

    /// <summary>
    /// Checks the next element's type and returns where its value starts.
    /// </summary>
    private int Take(byte type, int size, string name)
    {
        if (_body.GetBuffer()[Take(1, name)] != type)
            throw new PacketException($"{_name} {Op}: {name} found another type at {_position - 1}");
        return Take(size, name);
    }

    private int Take(int size, string name)
    {
        if (size < 0 || _position + size > _body.Length)
            throw new PacketException($"{_name} {Op}: {name} reads past the end at {_position}");
        _position += size;
        return _position - size;
    }
}
