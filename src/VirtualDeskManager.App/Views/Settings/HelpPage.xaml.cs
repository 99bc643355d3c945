/*
 * Code-behind that only loads this user control's XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace VirtualDeskManager.App.Views.Settings;

public partial class HelpPage : System.Windows.Controls.UserControl
{
    public HelpPage()
    {
        InitializeComponent();
    }
}
