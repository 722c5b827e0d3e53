namespace App.Data;

public interface ISession
{
    /// <summary>
    /// True when the plugin is listed in the window.
    /// </summary>
    bool Flags();

    void SetUser(string name);

    /// <summary>
    /// Shuts the plugin down.
    /// </summary>
    void a();
}

public class Plugin
{
    private readonly ISession _session;

    public Plugin(string name, ISession session)
    {
        Name = name;
        _session = session;
    }

    public string Name { get; }

    public ISession a() => _session;
}

/// <summary>
/// The registered plugins, in order; a name may repeat.
/// </summary>
public static class c
{
    private static readonly List<Plugin> Plugins = new();

    public static void A(string name, ISession session) => Plugins.Add(new Plugin(name, session));

    public static List<Plugin> A() => Plugins;

    public static void a()
    {
        foreach (Plugin plugin in Plugins)
            plugin.a().SetUser(plugin.Name);
    }
}
