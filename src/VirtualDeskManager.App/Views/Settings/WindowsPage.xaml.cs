/*
 * Only loads the page's XAML layout; no logic lives here.
 */
using System.Windows.Controls;

namespace VirtualDeskManager.App.Views.Settings;

public partial class WindowsPage : UserControl
{
    public WindowsPage()
    {
        InitializeComponent();
    }
}
