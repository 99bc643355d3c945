using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views.Settings;

public partial class ConsolePage : UserControl
{
	public ConsolePage()
	{
		InitializeComponent();
	}
}
/// <summary>Rotation angle for a chevron: 180 degrees when the value is true, otherwise 0.</summary>
public sealed class ChevronAngle : IValueConverter
{
	/// <summary>
	/// Shared instance so bindings can reference one converter without declaring a resource; it
	/// holds no state.
	/// </summary>
	public static readonly ChevronAngle Instance = new();
	public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		=> value is true ? 180.0 : 0.0;
	/// <summary>
	/// One-way only: a rotation angle cannot be turned back into the bound flag.
	/// </summary>
	public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		=> throw new NotSupportedException();
}

/// <summary>Collapses the target when the bound string is empty or whitespace; the inverse instance does the opposite.</summary>
public sealed class CollapsedWhenEmpty : IValueConverter
{
	public static readonly CollapsedWhenEmpty Instance = new(false);
	/// <summary>
	/// Inverse shows the target only when the string is blank, e.g. a placeholder that disappears
	/// once text exists.
	/// </summary>
	public static readonly CollapsedWhenEmpty Inverse = new(true);
	private readonly bool _inverse;
	private CollapsedWhenEmpty(bool inverse) => _inverse = inverse;
	public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		=> string.IsNullOrWhiteSpace(value as string) != _inverse ? Visibility.Collapsed : Visibility.Visible;
	public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		=> throw new NotSupportedException();
}
