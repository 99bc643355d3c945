/*
 * Loads this control's XAML and turns a double-click into the main view model's hotkey edit
 * command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views.Settings;

public partial class HotkeysPage : System.Windows.Controls.UserControl
{
    public HotkeysPage()
    {
        InitializeComponent();
    }

    private void OnHotkeysDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignored unless the DataContext is a MainViewModel whose edit command can currently
        // execute.
        if (DataContext is MainViewModel vm && vm.EditHotkeyCommand.CanExecute(null))
            vm.EditHotkeyCommand.Execute(null);
    }
}
