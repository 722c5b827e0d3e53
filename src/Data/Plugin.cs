namespace App.Data;

public interface ISession
{
    /// <summary>
    /// True when the plugin is listed in the window.
    /// </summary>
    bool IsListed();

    void Start(string name);

    /// <summary>
    /// Shuts the plugin down.
    /// </summary>
    void Shutdown();
}

public class Plugin
{
    public Plugin(string name, ISession session)
    {
        Name = name;
        Session = session;
    }

    public string Name { get; }

    public ISession Session { get; }
}

/// <summary>
/// The registered plugins, in order; a name may repeat.
/// </summary>
public static class PluginRegistry
{
    private static readonly List<Plugin> Plugins = new();

    public static void Add(string name, ISession session) => Plugins.Add(new Plugin(name, session));

    public static List<Plugin> GetAll() => Plugins;

    public static void StartAll()
    {
        foreach (Plugin plugin in Plugins)
            plugin.Session.Start(plugin.Name);
    }
}
