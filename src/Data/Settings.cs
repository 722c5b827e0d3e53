using System.CodeDom.Compiler;
using System.Configuration;

namespace App.Data;

[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default => defaultInstance;

    public Settings()
    {
    }

    private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));
}
