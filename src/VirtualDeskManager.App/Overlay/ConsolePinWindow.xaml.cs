using System.Windows;
using System.Windows.Media;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Desktops;

namespace VirtualDeskManager.App.Overlay;

/// <summary>
/// The pin tab under the drop-down console. It shows whether the console is pinned and reports a
/// click; it never takes the focus, so the console keeps it.
/// </summary>
public partial class ConsolePinWindow : Window
{
    // The tab's side in DIPs.
    private const double Side = 22;

    private readonly IWindowManager _windows;
    private readonly IntPtr _handle;

    public ConsolePinWindow(IWindowManager windows)
    {
        InitializeComponent();
        _windows = windows;

        _handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        _windows.SetNonActivating(_handle, true);

        Root.MouseLeftButtonUp += (_, _) => Clicked?.Invoke(this, EventArgs.Empty);
        SetPinned(false);
    }

    /// <summary>Raised when the tab is clicked.</summary>
    public event EventHandler? Clicked;

    /// <summary>The tab's side in physical pixels.</summary>
    public int SizePixels => (int)Math.Round(Side * VisualTreeHelper.GetDpi(this).DpiScaleX);

    /// <summary>Shows the pinned or the unpinned glyph.</summary>
    public void SetPinned(bool pinned)
    {
        Glyph.Text = pinned ? "\uE840" : "\uE718";
    }

    /// <summary>Shows the tab over <paramref name="rect"/> (physical pixels).</summary>
    public void PlaceAt(LayoutRect rect)
    {
        if (!IsVisible)
        {
            Show();
        }

        _windows.PlaceOnTop(_handle, rect.Left, rect.Top, rect.Width, rect.Height);
    }

    /// <summary>Hides the tab.</summary>
    public void HideTab()
    {
        if (IsVisible)
        {
            Hide();
        }
    }
}
