/*
 * Code-behind for a user control whose constructor only runs InitializeComponent to load its XAML
 * content.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views.Settings;

public partial class GeneralPage : UserControl
{
    public GeneralPage()
    {
        InitializeComponent();
    }
}
