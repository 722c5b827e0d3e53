// Stand-in for the game client that the launcher starts, so the launcher can be tried on this
// machine; it is not the real client. It connects to the relay named in its arguments, moves to
// the relay that the 49 channel info names, asks to dismount the mount that the 130004 record
// names, sends 23023 twice for one device and one encrypted frame, and exits. Every frame sent and
// received goes to client.log in its folder, with the time to the millisecond.
using App.Net;
using App.Text;
using System.Net.Sockets;

internal static class Client
{
    private const long Device = 3003;

    public static void Main(string[] args)
    {
        string host = Argument(args, StringTable.Text82());
        int port = int.Parse(Argument(args, StringTable.Text83()));
        using var log = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.log")) { AutoFlush = true };
        log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} connecting to {host}:{port}");

        var channelInfo = new Packet(new Frames(new TcpClient(host, port), 0, false, log, "login").WaitFor(49));
        channelInfo.GetBool();
        channelInfo.GetString();
        channelInfo.GetString();
        channelInfo.GetShort();
        host = channelInfo.GetString();
        channelInfo.GetString();
        port = channelInfo.GetUShort();
        channelInfo.GetUShort();
        channelInfo.GetInt("state");
        long character = channelInfo.GetLong();
        log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} moving to {host}:{port}");

        var channel = new Frames(new TcpClient(host, port), 0, false, log, "channel");
        var record = new Packet(channel.WaitFor(130004));
        record.GetInt("kind");
        record.GetInt("state");
        var dismount = new Packet(130000, character, nameof(Client));
        dismount.PutLong(record.GetLong());
        channel.Send(dismount);
        channel.WaitFor(130001);

        for (int i = 0; i < 2; i++)
        {
            var request = new Packet(23023, character, nameof(Client));
            request.PutLong(Device);
            channel.Send(request);
            channel.WaitFor(23024);
        }

        channel.Send([1, 2, 3], new PacketHeader { IsEncrypted = true });
        channel.WaitFor(0);
        // Long enough for the server's withheld replies to show that none arrives.
        Thread.Sleep(1000);
        log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} done");
    }

    private static string Argument(string[] args, string prefix) =>
        args.First(arg => arg.StartsWith(prefix)).Substring(prefix.Length);
}
