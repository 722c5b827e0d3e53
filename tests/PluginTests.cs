/*
 * Tests of the plugins, run through PluginTestBase. Each test registers a ServerState, a
 * SwitchController over that same state, and then the handler under test. It drives them either
 * over a relayed line from Open, with Server and Client ends, or by passing built packets straight
 * to MessageHandlers.HandleServer. Register calls made later in a test replace nothing already
 * registered.
 */
using App.Data;
using App.Net;
using App.Text;
using System.Reflection;
using Xunit;
using static TestRelay;

public class PluginTests : PluginTestBase
{
    private const long Mount = 2002;
    private const int Marker = 5;

    /// <summary>
    /// The controller is built on the state, so the state is registered first and both handlers
    /// below get the same pair.
    /// </summary>
    private (ServerState, SwitchController) RegisterShared()
    {
        var state = Register(new ServerState());
        return (state, Register(new SwitchController(state)));
    }

    /// <summary>
    /// Runs the server-side handlers on one packet without any relay and returns the context, so
    /// that a test can read the mode that a handler set.
    /// </summary>
    private static PacketContext HandleServer(Packet packet)
    {
        var context = new PacketContext(typeof(PluginTests), LogLevel.None);
        MessageHandlers.HandleServer(packet.Build(0), context);
        return context;
    }

    // As a relay reports a measured round trip.
    private static void ReportLatency(int latency) =>
        typeof(RelayConnection).GetMethod("OnLatencyMeasured", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [latency]);

    [Fact]
    public void KnownMountIsSavedReadBackAndItsDismountAnsweredEarly()
    {
        // The mounts file is deleted first so that the saved line can only come from this test,
        // and it is deleted again at the end.
        string mountsFile = Path.Combine(IniFile.GetBaseDirectory(), StringTable.Text415());
        File.Delete(mountsFile);
        var line = Open();
        var (state, controller) = RegisterShared();
        var first = Register(new MountingHandler(state, controller));
        line.Server.Send(ChannelInfo("any", 1));
        line.Server.Send(Make(130004, Owner, 2, 0, Mount, 0));
        line.Client.WaitFor(130004);
        // The saved line is the mount id followed by the 130004 record's fields 2, 0, 2002, 0.
        Assert.Equal($"{Mount},2,0,{Mount},0", File.ReadAllText(mountsFile).Trim());
        // A second handler, registered after the first is shut down, has to get the mount from the
        // file, since it has seen no 130004.
        first.Shutdown();

        Register(new MountingHandler(state, controller));
        line.Server.Send(ChannelInfo("any", 1));
        line.Client.WaitFor(49);
        line.Client.Send(Make(130000, Owner, Mount));
        // The client is answered without waiting for the server, which still receives the request
        // below.
        Assert.Equal(new[] { 130004, 130004, 28002, 28002, 130001 }, Enumerable.Range(0, 5).Select(_ => NextOp(line.Client)));
        line.Server.WaitFor(130000);
        line.Server.Send(Make(28002, Mount, 21, 0, (byte)0, (short)0));
        line.Server.Send(Make(28002, Owner, 21, 0, (byte)0, (short)0));
        // The server's replies are withheld; its failed 130001 opens the mount menu locally instead.
        line.Server.Send(Make(130001, Owner, (byte)0));
        line.Server.Send(Make(Marker, Owner));
        // The marker closes the expected sequence: the server's two 28002 yield only one at the
        // client, and nothing else may arrive before the marker.
        Assert.Equal(new[] { 130004, 130004, 130004, 28002, 130003, Marker }, Enumerable.Range(0, 6).Select(_ => NextOp(line.Client)));

        // Refused with a 0 reply while busy, here for a minute, as no latency is known yet, and
        // when the mount is unavailable.
        line.Server.Send(Make(37002, Owner, 0L, 60000));
        line.Client.WaitFor(37002);
        line.Client.Send(Make(130000, Owner, Mount));
        // While busy, the dismount gets a 0 reply instead of the early answer.
        Assert.Equal(0, new Packet(line.Client.WaitFor(130001)).GetByte());
        // Busy is cleared so that the next refusal can only come from the 21507 that names the
        // mount.
        controller.SetBusy(0);
        line.Server.Send(Make(21507, Mount));
        line.Client.WaitFor(21507);
        line.Client.Send(Make(42081, Owner, Mount));
        // The 42081 form of the request is refused the same way, with a 0 in its 42082 reply.
        Assert.Equal(0, new Packet(line.Client.WaitFor(42082)).GetByte());
        File.Delete(mountsFile);
    }

    [Fact]
    public void EventSetsBusyTimeFromLatency()
    {
        var (state, controller) = RegisterShared();
        Register(new MountingHandler(state, controller));
        HandleServer(ChannelInfo("any", 1));

        // While the window still holds a zero, its largest sample counts at 0.9: 10500 - 9000 ms.
        ReportLatency(10000);
        HandleServer(Make(37002, Owner, 0L, 10500));
        Assert.True(controller.IsBusy());

        // A full window counts at 1.1, and lost replies are left out: 10500 - 11000, so not busy.
        controller.SetBusy(0);
        // A -1 stands for a lost reply; after it, four samples of 10000 follow.
        ReportLatency(-1);
        for (int i = 0; i < 4; i++)
            ReportLatency(10000);
        // The same 10500 ms event now counts against 11000 ms, so it no longer sets busy.
        HandleServer(Make(37002, Owner, 0L, 10500));
        Assert.False(controller.IsBusy());
    }

    [Fact]
    public void KnownDeviceIsAnsweredEarlyAndTheRealReplyWithheld()
    {
        var line = Open();
        var (state, controller) = RegisterShared();
        Register(new SwitchSetHandler(controller, state));
        line.Server.Send(ChannelInfo("any", 1));
        line.Client.WaitFor(49);
        Packet request = Make(23023, Owner, 3003L);

        // The first request has no cached answer: it goes to the server, and the server's 23024
        // passes through to the client.
        line.Client.Send(request);
        line.Server.WaitFor(23023);
        line.Server.Send(Make(23024, Owner, (byte)1, 4));
        line.Client.WaitFor(23024);

        line.Client.Send(request);
        // The repeated request is answered at once with the 1 and state 4 from the earlier reply,
        // while the request itself still reaches the server.
        var early = new Packet(line.Client.WaitFor(23024));
        Assert.Equal((1, 4), (early.GetByte(), early.GetInt("state")));
        line.Server.WaitFor(23023);
        line.Server.Send(Make(23024, Owner, (byte)1, 4));
        // The server's real reply to the repeat is withheld, so the marker is the next thing the
        // client sees.
        line.Server.Send(Make(Marker, Owner));
        Assert.Equal(Marker, NextOp(line.Client));
        // Only that one reply is withheld: a later 23024 passes through.
        line.Server.Send(Make(23024, Owner, (byte)1, 4));
        Assert.Equal(23024, NextOp(line.Client));
    }

    [Fact]
    public void OnceHandlerGoesAfterTheRunInWhichItCompleted()
    {
        // Both handlers below are added with true as the third argument, yet only the one that
        // calls SetCompleted(true) is removed.
        var handlers = Register(new ClientHandler()).GetHandlerRegistries().Server();
        var runs = new List<string>();
        handlers.Add(Marker, (_, context) =>
        {
            runs.Add("completes");
            context.SetCompleted(true);
            // A handler added during a run does not take part in that run; it first runs on the
            // next packet.
            handlers.Add(Marker, (_, _) => runs.Add("added"), false);
        }, true);
        handlers.Add(Marker, (_, _) => runs.Add("stays"), true);

        HandleServer(Make(Marker, Owner));
        HandleServer(Make(Marker, Owner));

        // The completed handler is dropped after the first run, yet "stays" still ran in that run
        // after it.
        Assert.Equal(new[] { "completes", "stays", "stays", "added" }, runs);
    }

    [Fact]
    public void FocusReplyIsSetIdle()
    {
        Register(new TimeSyncHandler());

        // A 31 carrying true and the owner's id sets Idle, while one carrying false stays Forward.
        Assert.Equal(ConnectionMode.Idle, HandleServer(Make(31, Owner, true, Owner)).Mode);
        Assert.Equal(ConnectionMode.Forward, HandleServer(Make(31, Owner, false)).Mode);
    }
}
