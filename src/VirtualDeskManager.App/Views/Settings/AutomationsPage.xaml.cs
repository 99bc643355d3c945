/*
 * A user control whose constructor only loads its markup, adding no behaviour of its own.
 */
using System.Windows.Controls;

namespace VirtualDeskManager.App.Views.Settings;

public partial class AutomationsPage : UserControl
{
    public AutomationsPage()
    {
        InitializeComponent();
    }
}
