/*
 * Tests of packet encoding and framing. Fields must read back in the order and types they were
 * written, and reads at the wrong type or past the end throw PacketException. A PacketChannel has
 * to reassemble frames split across reads, and it throws on a bad checksum or on a payload over
 * its cap.
 */
using App.Data;
using App.Net;
using Xunit;

public class PacketTests
{
    [Fact]
    public void BuiltPacketReadsBackFieldForField()
    {
        // Make writes op 7, id 42 and then one field per argument in order; the reads below must
        // follow that same order and those same types.
        var read = new Packet(TestRelay.Make(7, 42, (byte)1, true, (short)-2, (ushort)65535, 3, -4L, "é").Build(0));

        Assert.Equal((7, 42L), (read.Op, read.Id));
        Assert.Equal((byte)1, read.GetByte());
        Assert.True(read.GetBool());
        Assert.Equal(-2, read.GetShort());
        Assert.Equal(65535, read.GetUShort());
        Assert.Equal(3, read.GetInt("n"));
        Assert.Equal(-4, read.GetLong());
        Assert.Equal("é", read.GetString());
        // The argument to Build puts that many zero bytes ahead of the packet: Build(2) starts
        // with two zeros.
        Assert.Equal(new byte[2], new Packet(1, 2, "").Build(2).Take(2));
    }

    [Fact]
    public void BadReadsThrowPacketException()
    {
        byte[] data = TestRelay.Make(7, 42, "text", 1).Build(0);

        // Reading an int where a string was written fails, and the message names the field being
        // read.
        Assert.Contains("count", Assert.Throws<PacketException>(() => new Packet(data).GetInt("count")).Message);
        var read = new Packet(data);
        read.GetString();
        read.GetInt("count");
        // Once every field is read, any further read throws instead of returning a default.
        Assert.Throws<PacketException>(() => read.GetByte());
        // Cut inside the string, which the int's five bytes follow.
        Assert.Throws<PacketException>(() => new Packet(data.Take(data.Length - 6).ToArray()).GetString());
    }

    [Fact]
    public void FrameInPiecesComesOutWholeWithItsHeader()
    {
        // Both ends use seed 9, so the header codec of one agrees with the other's.
        var sender = new PacketChannel(100, new HeaderCodec(9), new PassthroughReader(9));
        var receiver = new PacketChannel(100, new HeaderCodec(9), new PassthroughReader(9));
        var frames = new List<(byte[] Payload, PacketHeader Header)>();
        receiver.AddClientListener((payload, header) => frames.Add((payload, (PacketHeader)header)));
        // The last argument true builds a frame in the client-to-server direction, which is why
        // the receiver is fed through ProcessClientData.
        byte[] frame = sender.BuildPacket([1, 2, 3], new PacketHeader { IsChecked = true, IsEncrypted = true }, true);
        byte[] stream = frame.Concat(frame).ToArray();

        // Eight bytes are less than one frame, so no listener runs; the remainder completes the
        // first frame and holds the whole second one, and both are delivered from this one call.
        receiver.ProcessClientData(stream, 8);
        Assert.Empty(frames);
        receiver.ProcessClientData(stream.Skip(8).ToArray(), stream.Length - 8);

        Assert.Equal(2, frames.Count);
        Assert.Equal(new byte[] { 1, 2, 3 }, frames[1].Payload);
        // The reported Length is 9 for a 3-byte payload, so it counts more than the payload.
        Assert.Equal((HeaderKind.Checksum, 9, true, false), (frames[1].Header.Kind, frames[1].Header.Length, frames[1].Header.IsEncrypted, frames[1].Header.IsRaw));
    }

    [Fact]
    public void BadChecksumAndOverCapFramesThrow()
    {
        // A cap of 4 bytes; the 2-byte payload fits, so only the altered byte can make the read
        // fail.
        var channel = new PacketChannel(4, new HeaderCodec(9), new PassthroughReader(9));
        byte[] frame = channel.BuildPacket([1, 2], new PacketHeader { IsChecked = true }, false);
        frame[7]++;
        Assert.Throws<PacketException>(() => channel.ProcessServerData(frame, frame.Length));

        channel = new PacketChannel(4, new HeaderCodec(9), new PassthroughReader(9));
        // A fresh channel with the same cap gets a 5-byte payload, one over the cap.
        byte[] large = channel.BuildPacket(new byte[5], PacketHeader.CreateDefault(), false);
        Assert.Throws<PacketException>(() => channel.ProcessServerData(large, large.Length));
    }
}
