/*
 * Code-behind whose constructor only loads the control's XAML content.
 */
using System.Windows.Controls;

namespace VirtualDeskManager.App.Views.Settings;

public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
    }
}
