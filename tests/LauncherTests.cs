/*
 * One end-to-end test runs Launcher.Main against a shell script placed where Main looks for the
 * client. The script sleeps two seconds and exits, and Main is expected to return within a minute.
 * Afterwards it checks the disposed form's plugin list, that the focus handler no longer acts on
 * op 31, and that trace output still reaches the launcher's log file.
 */
using App.Data;
using App.Net;
using App.Text;
using System.Diagnostics;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void WindowListsThePluginsUntilTheClientExitsThenTheyShutDown()
    {
        // Main looks for the client in the default game folder beside the running program.
        string baseDirectory = IniFile.GetBaseDirectory();
        string game = Path.Combine(baseDirectory, StringTable.Text65());
        string client = Path.Combine(game, StringTable.Text51());
        Directory.CreateDirectory(game);
        // The two-second sleep keeps the client running while the window is up; chmod makes the
        // script executable, so this test needs a Unix shell.
        File.WriteAllText(client, "#!/bin/sh\nsleep 2\n");
        Process.Start("chmod", "+x " + client).WaitForExit();
        try
        {
            var main = new Thread(Launcher.Main) { IsBackground = true };
            // The form runs on its own thread, which is set to single-threaded apartment before it
            // starts.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Assert.True(main.Join(60000));

            Assert.True(MainForm.GetForm().IsDisposed);
            Assert.Equal(15, MainForm.GetForm().Plugins.Count);
            Assert.Equal(StringTable.Text95(), MainForm.GetForm().Plugins[0]);
            Assert.Equal(PluginRegistry.GetAll().Select(plugin => plugin.Name), MainForm.GetForm().Plugins.Cast<string>());
            var context = new PacketContext(this, LogLevel.None);
            // With the plugins shut down, a 31 with a true flag leaves the mode at Forward,
            // whereas FocusReplyIsSetIdle gets Idle while TimeSyncHandler is registered.
            MessageHandlers.HandleServer(TestRelay.Make(31, 1, true, 1L).Build(0), context);
            Assert.Equal(ConnectionMode.Forward, context.Mode);
            Trace.WriteLine("after");
            Assert.EndsWith("after", File.ReadAllLines(Path.Combine(baseDirectory, "logs", "Delagginoger.log")).Last());
        }
        finally
        {
            // Main adds its own FileTraceListener, which is removed and disposed so that the log
            // folder can be deleted.
            foreach (var listener in Trace.Listeners.OfType<FileTraceListener>().ToList())
            {
                Trace.Listeners.Remove(listener);
                listener.Dispose();
            }
            Directory.Delete(game, true);
            Directory.Delete(Path.Combine(baseDirectory, "logs"), true);
        }
    }
}
