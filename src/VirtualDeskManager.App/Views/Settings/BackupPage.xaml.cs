/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using VirtualDeskManager.App.ViewModels;

namespace VirtualDeskManager.App.Views.Settings;

public partial class BackupPage : UserControl
{
    public BackupPage()
    {
        InitializeComponent();
    }
}
