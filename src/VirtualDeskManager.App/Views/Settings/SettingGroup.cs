using System.Windows;
using System.Windows.Controls;

namespace VirtualDeskManager.App.Views.Settings;

/// <summary>
/// Un grupo de Ajustes con título; el título forma parte de la ruta que
/// muestra el buscador.
/// </summary>
public sealed class SettingGroup : HeaderedContentControl
{
    static SettingGroup()
    {
        // Being a HeaderedContentControl is what makes PathOf include this group's Header in the
        // path.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(SettingGroup),
            new FrameworkPropertyMetadata(typeof(SettingGroup)));
    }
}
