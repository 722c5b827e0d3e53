// Stand-in for the game's login and channel servers, so the launcher can be tried on this machine;
// it is not the real server. It listens on loopback, IPv4 and IPv6, at 11000 (login) and 11020
// (channel). Each connection gets a seed alone, then the handshake frame; the login connection
// then gets 31, a 35 login reply and a 49 channel info that points at 11020, and the channel
// connection a 130004 mount record. Requests are answered after a lag, 300 ms unless the first
// argument gives another. Every frame is printed.
using App.Net;
using App.Text;
using System.Net;
using System.Net.Sockets;

internal static class Server
{
    private const int LoginPort = 11000;
    private const int ChannelPort = 11020;
    private const long CharacterId = 1001;
    private const long MountId = 2002;
    private const int DeviceState = 4;
    private static int _lag = 300;

    public static void Main(string[] args)
    {
        if (args.Length > 0)
            _lag = int.Parse(args[0]);
        foreach (int port in new[] { LoginPort, ChannelPort })
        {
            foreach (IPAddress address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
                Listen(address, port);
        }
        Console.WriteLine($"server stand-in: ports {LoginPort} and {ChannelPort}, lag {_lag} ms");
        Thread.Sleep(Timeout.Infinite);
    }

    private static void Listen(IPAddress address, int port)
    {
        var listener = new TcpListener(address, port);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            Console.WriteLine($"{address} {port}: {ex.Message}");
            return;
        }
        new Thread(() =>
        {
            while (true)
            {
                TcpClient socket = listener.AcceptTcpClient();
                new Thread(() => Serve(socket, port)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    private static void Serve(TcpClient socket, int port)
    {
        using (socket)
        {
            var frames = new Frames(socket, (uint)new Random().Next(), true, Console.Out, port.ToString());
            Thread.Sleep(100);
            frames.Send([7], new PacketHeader { IsChecked = true });
            if (port == LoginPort)
            {
                var focus = new Packet(31, CharacterId, nameof(Server));
                focus.PutBool(true);
                focus.PutLong(CharacterId);
                frames.Send(focus);

                var login = new Packet(35, CharacterId, nameof(Server));
                login.PutByte(1);
                login.PutString("account");
                login.PutString("server");
                login.PutLong(CharacterId);
                login.PutByte(0);
                login.PutByte(0);
                login.PutString("Stand-in");
                frames.Send(login);

                var channel = new Packet(49, CharacterId, nameof(Server));
                channel.PutBool(true);
                channel.PutString(StringTable.Text428);
                channel.PutString(StringTable.Text429);
                channel.PutShort(1);
                channel.PutString(StringTable.Text80);
                channel.PutString(StringTable.Text80);
                channel.PutUShort(ChannelPort);
                channel.PutUShort(ChannelPort);
                channel.PutInt(0);
                channel.PutLong(CharacterId);
                frames.Send(channel);
            }
            else
            {
                var mount = new Packet(130004, CharacterId, nameof(Server));
                mount.PutInt(2);
                mount.PutInt(0);
                mount.PutLong(MountId);
                mount.PutInt(0);
                frames.Send(mount);
            }

            foreach (var (payload, header) in frames.Received.GetConsumingEnumerable())
                Task.Delay(_lag).ContinueWith(_ => Answer(frames, payload, header));
        }
    }

    private static void Answer(Frames frames, byte[] payload, PacketHeader header)
    {
        if (header.IsEncrypted)
        {
            frames.Send(payload, new PacketHeader { IsEncrypted = true });
            return;
        }
        var request = new Packet(payload);
        var reply = new Packet(request.Op + 1, request.Id, nameof(Server));
        reply.PutByte(1);
        switch (request.Op)
        {
            case 23023:
                reply.PutInt(DeviceState);
                break;
            case 130000:
            case 42081:
                foreach (long id in new[] { MountId, request.Id })
                {
                    var cancel = new Packet(28002, id, nameof(Server));
                    cancel.PutInt(21);
                    cancel.PutInt(0);
                    cancel.PutByte(0);
                    cancel.PutShort(0);
                    frames.Send(cancel);
                }
                break;
            case 130002:
            case 42084:
                reply.PutLong(MountId);
                break;
            default:
                return;
        }
        frames.Send(reply);
    }
}
