/*
 * Code-behind for a user control that does nothing beyond loading the content defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views.Settings;

public partial class DesktopsPage : UserControl
{
	public DesktopsPage()
	{
		InitializeComponent();
	}
}
