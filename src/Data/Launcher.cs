/*
 * Starts a game client behind a local relay connection and keeps a tray form open while the client
 * runs. Main sets the culture, opens a trace log and builds the argument list. It then checks the
 * required keys, the game directory and the client executable, registers the handler plugins,
 * opens the relay and starts the client with the relay's local address and port appended. The tray
 * form must exist before LoadPlugins, and the client's Exited event closes it through Invoke,
 * which ends Application.Run. After that, a client still running is killed and every registered
 * plugin is shut down, as OnUnhandledException also does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using App.Net;
using App.Text;

namespace App.Data;

public static class Launcher
{
    /// <summary>
    /// Used to name the trace log file under the logs folder.
    /// </summary>
    private const string AppName = "Delagginoger";
    private const string EmptyValue = "";
    private const string ProductName = "Delagginoger";
    private const string ClientExecutable = "Client.exe";
    private const string ModsListFile = "mods.txt";
    private const string ModsFolder = "mods";
    private const string LogsFolder = "logs";

    /// <summary>
    /// Holds the Process built by StartClient, assigned just before it is started.
    /// </summary>
    private static Process clientProcess;
    /// <summary>
    /// These four paths are filled in by Main from the base directory and StringTable entries
    /// before any plugin is created.
    /// </summary>
    private static string dataDirectory;
    private static string secondaryDirectory;
    private static string secondaryFilePath;
    private static string dataFilePath;

    /// <summary>
    /// Windows Forms and MessageBox need a single-threaded apartment. Each failing step in Main
    /// shows a message box and returns before the client starts; the outer catch covers anything
    /// the inner blocks do not handle.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        try
        {
            // Invariant culture on this thread and as the default for new threads, so number
            // formatting and parsing, such as MountingHandler.LoadMounts, do not depend on the
            // machine's locale.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            // Registered before any plugin exists, so a crash anywhere later still reaches
            // ShutdownPlugins.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string[] args = Environment.GetCommandLineArgs();
            string baseDirectory = IniFile.GetBaseDirectory();
            // The log folder must exist before the FileTraceListener writes into it;
            // CreateDirectory does nothing if it is already there.
            Directory.CreateDirectory(Path.Combine(baseDirectory, LogsFolder));
            Trace.Listeners.Add(new FileTraceListener(Path.Combine(baseDirectory, LogsFolder, AppName + ".log"), true));
            // Each trace write is flushed at once, so the log holds everything written before a
            // crash.
            Trace.AutoFlush = true;
            dataDirectory = Path.Combine(baseDirectory, StringTable.Text47());
            dataFilePath = Path.Combine(dataDirectory, StringTable.Text48());
            secondaryDirectory = Path.Combine(dataDirectory, StringTable.Text49());
            secondaryFilePath = Path.Combine(secondaryDirectory, StringTable.Text50());

            // The relay's remote host is resolved here, and the remote port is fixed at 11000.
            string proxyHost = RelayConnection.ResolveServerAddress();
            int proxyPort = 11000;
            string clientExeName = StringTable.Text51();
            string gameDirectory = baseDirectory;

            // The real command line is replaced by a fixed list. Only its element 12 is kept, when
            // at least 13 arguments were given; otherwise StringTable.Text64() plus a path under
            // the base directory fills that slot.
            args = new string[]
            {
                StringTable.Text17(), StringTable.Text52(), StringTable.Text53(), StringTable.Text54(),
                StringTable.Text55(), StringTable.Text56(), StringTable.Text57(), StringTable.Text58(),
                StringTable.Text59(), StringTable.Text60(), StringTable.Text61(), StringTable.Text62(),
                StringTable.Text63(),
                args.Length > 12 ? args[12] : StringTable.Text64() + Path.Combine(baseDirectory, StringTable.Text65()),
                StringTable.Text66()
            };

            var clientArgs = new List<string>();
            var givenKeys = new HashSet<string>();
            // Starts at 1 to skip element 0. The key of each argument is its text before the first
            // colon, or the whole argument when it has no colon.
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                string key = arg;
                int colon = key.IndexOf(':');
                if (colon != -1)
                {
                    key = key.Substring(0, colon);
                }
                givenKeys.Add(key);

                // A later match overwrites an earlier one, so the last argument with each prefix
                // decides gameDirectory or clientExeName.
                if (arg.StartsWith(StringTable.Text64()))
                {
                    gameDirectory = arg.Substring(StringTable.Text64().Length);
                }
                else if (arg.StartsWith(StringTable.Text67()))
                {
                    clientExeName = arg.Substring(StringTable.Text67().Length);
                }
            }

            // Only this fixed subset goes to the client; the relay address and port entries are
            // appended once the relay is open.
            clientArgs.Add(StringTable.Text52());
            clientArgs.Add(StringTable.Text53());
            clientArgs.Add(StringTable.Text54());
            clientArgs.Add(StringTable.Text55());
            clientArgs.Add(StringTable.Text56());
            clientArgs.Add(StringTable.Text57());
            clientArgs.Add(StringTable.Text58());
            clientArgs.Add(StringTable.Text63());

            // The first required key missing from givenKeys is named in the error, and Main stops
            // before any plugin or relay is created.
            foreach (string required in new[] { StringTable.Text68(), StringTable.Text69(), StringTable.Text70(), StringTable.Text71(), StringTable.Text72() })
            {
                if (!givenKeys.Contains(required))
                {
                    MessageBox.Show(StringTable.Text73() + required + StringTable.Text3(), StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            if (!Directory.Exists(gameDirectory))
            {
                MessageBox.Show(string.Format(StringTable.Text74(), gameDirectory), StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Directory.SetCurrentDirectory(IniFile.GetBaseDirectory());
            // clientExeName may have been overridden by an argument; the file must exist inside
            // gameDirectory or Main stops.
            string clientPath = Path.Combine(gameDirectory, clientExeName);
            if (!File.Exists(clientPath))
            {
                MessageBox.Show(string.Format(StringTable.Text75(), clientExeName, gameDirectory), StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Set before LoadPlugins, which passes plugin names to MainForm.AddPlugin.
            MainForm.SetForm(new TrayForm());

            // A failed plugin load shows the message and stack trace and stops before the relay
            // opens or the client starts.
            try
            {
                LoadPlugins();
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.Text76() + ex.Message + StringTable.Text77() + ex.StackTrace, StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The game directory stays the working directory for the relay and the client
                // start that follow.
                Directory.SetCurrentDirectory(gameDirectory);
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.Text78() + ex.Message, StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                string listenHost = StringTable.Text79();
                // Takes the first address returned; an empty list throws, which the catch below
                // reports.
                string resolvedAddress = Dns.GetHostEntry(StringTable.Text80).AddressList[0].ToString();
                // The relay connects to proxyHost on port 11000 and listens on listenHost; its
                // local endpoint is what the client is told to connect to through the appended
                // arguments.
                var proxy = new RelayConnection(Direction.Inbound, StringTable.Text81(), proxyHost, proxyPort, listenHost);
                ProxyRegistry.Add(proxy);
                clientArgs.Add(StringTable.Text82() + proxy.LocalEndPoint.Address.ToString());
                clientArgs.Add(StringTable.Text83() + proxy.LocalEndPoint.Port.ToString());
                clientArgs.Add(StringTable.Text84() + resolvedAddress);
                clientArgs.Add(StringTable.Text62());
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.Text85() + ex.Message, StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                Process process;
                // StartClient has already shown its own message when it returns false.
                if (!StartClient(gameDirectory, clientPath, clientArgs, out process))
                {
                    return;
                }

                // Blocks until the tray form closes. The form is then gone, so the client's exit no
                // longer closes it; a client still running is killed and the plugins are shut down.
                Application.Run(MainForm.GetForm());

                // Unsubscribed first, so the Kill below does not run OnClientExited against the
                // tray form, which is already closed.
                process.Exited -= OnClientExited;
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }

                // Plugins are shut down only after the client is gone.
                ShutdownPlugins();
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.Text86() + ex.Message, StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.Text87() + ex.Message, StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Returns false, after showing a message, when exePath is a managed assembly whose
    /// LegalCopyright equals StringTable.Text88(), when that check throws, or when the start
    /// throws. Otherwise the client is started through the shell with the arguments joined by
    /// StringTable.Text34().
    /// </summary>
    private static bool StartClient(string workingDirectory, string exePath, List<string> arguments, out Process process)
    {
        process = null;
        try
        {
            // IsValidAssembly returns false for native files; a missing file throws and is caught
            // below.
            bool isAssembly = IsValidAssembly(exePath);
            string copyright = FileVersionInfo.GetVersionInfo(exePath).LegalCopyright;
            if (isAssembly && copyright == StringTable.Text88())
            {
                MessageBox.Show(StringTable.Text89(), StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.Text90() + ex.Message, StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        try
        {
            string joinedArguments = string.Join(StringTable.Text34(), arguments);
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = joinedArguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = true,
                CreateNoWindow = false
            };
            process = new Process();
            process.StartInfo = startInfo;
            // Without EnableRaisingEvents the Exited event never fires, and the tray form would
            // not close on client exit.
            process.EnableRaisingEvents = true;
            // Attached before Start, so a client that exits at once still closes the tray form.
            process.Exited += OnClientExited;
            clientProcess = process;
            process.Start();
        }
        catch (Exception)
        {
            MessageBox.Show(StringTable.Text91(), StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            process = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Exited arrives on a thread other than the UI thread, so the Close is marshalled through
    /// Invoke; closing the form ends Application.Run in Main.
    /// </summary>
    private static void OnClientExited(object sender, EventArgs e)
    {
        MainForm.GetForm().Invoke(new MethodInvoker(() => MainForm.GetForm().Close()));
    }

    /// <summary>
    /// Errors from plugin shutdown are swallowed so the finally block always shows the exception
    /// text.
    /// </summary>
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            ShutdownPlugins();
        }
        catch
        {
        }
        finally
        {
            MessageBox.Show(StringTable.Text92() + e.ExceptionObject.ToString(), StringTable.Text17(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The name is shown in the tray only when the plugin reports itself as listed. On an
    /// exception, a fixed StringTable entry is added to the tray instead and the error is shown;
    /// the plugin is not added to PluginRegistry if the exception comes first.
    /// </summary>
    private static void RegisterPlugin(string name, ISession plugin)
    {
        try
        {
            if (plugin.IsListed())
            {
                MainForm.AddPlugin(name);
            }
            PluginRegistry.Add(name, plugin);
        }
        catch (ReflectionTypeLoadException ex)
        {
            MainForm.AddPlugin(StringTable.Text93());
            MessageBox.Show(ex.Message, StringTable.Text93(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            MainForm.AddPlugin(StringTable.Text94());
            MessageBox.Show(ex.Message, StringTable.Text94(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// ServerState and SwitchController are created first and shared by the handlers.
    /// PluginRegistry.StartAll() runs only after every registration.
    /// </summary>
    private static void LoadPlugins()
    {
        var state = new ServerState();
        var controller = new SwitchController(state);
        var switchTimer = new SwitchTimerHandler(controller, state);
        // This one aM instance is registered itself and also passed to aj.
        var sharedModule = new aM(state);

        RegisterPlugin(StringTable.Text95(), state);
        RegisterPlugin(StringTable.Text96(), controller);
        RegisterPlugin(StringTable.Text97(), new an(state));
        RegisterPlugin(StringTable.Text98(), new aK(state));
        RegisterPlugin(StringTable.Text99(), new TimeSyncHandler());
        RegisterPlugin(StringTable.Text100(), sharedModule);
        RegisterPlugin(StringTable.Text101(), new aj(state, sharedModule, controller));
        RegisterPlugin(StringTable.Text102(), new StompHandler(state));
        RegisterPlugin(StringTable.Text103(), new aL(state, controller));
        RegisterPlugin(StringTable.Text104(), new aJ(state));
        RegisterPlugin(StringTable.Text105(), switchTimer);
        RegisterPlugin(StringTable.Text98(), new SwitchSetHandler2(controller, state));
        RegisterPlugin(StringTable.Text106(), new SwitchSetHandler(controller, state));
        RegisterPlugin(StringTable.Text107(), new MountingHandler(state, controller));
        RegisterPlugin(StringTable.Text108(), new am(state, controller));
        PluginRegistry.StartAll();
    }

    /// <summary>
    /// Each Shutdown runs in its own try, so one failing plugin does not stop the others.
    /// </summary>
    private static void ShutdownPlugins()
    {
        foreach (Plugin plugin in PluginRegistry.GetAll())
        {
            try
            {
                plugin.Session.Shutdown();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// GetAssemblyName throws BadImageFormatException for a file that is not a managed assembly;
    /// any other exception, such as a missing file, reaches the caller.
    /// </summary>
    public static bool IsValidAssembly(string path)
    {
        try
        {
            AssemblyName.GetAssemblyName(path);
            return true;
        }
        catch (BadImageFormatException)
        {
            return false;
        }
    }
}
