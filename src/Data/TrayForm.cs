namespace App.Data;

/// <summary>
/// The launcher's window: the product name and the names of the plugins.
/// </summary>
internal class TrayForm : Form
{
    private readonly ListBox _plugins = new() { Dock = DockStyle.Fill };

    public TrayForm()
    {
        Text = Application.ProductName;
        Controls.Add(_plugins);
    }

    public ListBox.ObjectCollection Plugins => _plugins.Items;
}

internal static class MainForm
{
    private static TrayForm? _form;

    public static void SetForm(TrayForm form) => _form = form;

    public static void AddPlugin(string name) => _form!.Plugins.Add(name);

    public static TrayForm GetForm() => _form!;
}
