using System.Windows;
using System.Windows.Threading;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App.Views;

/// <summary>
/// The prompt shown after a rule moved a window to another desktop: it offers to go there. It
/// takes no focus, sits in the corner of the work area and closes by itself.
/// </summary>
public partial class FollowMoveToast : Window
{
    // As long as the App's guard keeps the user on the current desktop.
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(15);

    private readonly DispatcherTimer _timer;

    public FollowMoveToast(WindowInfo window, VirtualDesktopInfo desktop, Action accept)
    {
        InitializeComponent();

        var what = window.Title.Length > 0 ? window.Title : window.ProcessName;
        var where = desktop.HasName ? desktop.Name! : Loc.Format("Vdesk.DesktopN", desktop.Number);
        Message.Text = Loc.Format("Follow.Moved", what, where);

        AcceptButton.Click += (_, _) =>
        {
            accept();
            Close();
        };
        CloseButton.Click += (_, _) => Close();

        _timer = new DispatcherTimer { Interval = Lifetime };
        _timer.Tick += (_, _) => Close();
        Closed += (_, _) => _timer.Stop();

        // Bottom right of the work area, once the size is known.
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 12;
            Top = area.Bottom - ActualHeight - 12;
            _timer.Start();
        };
    }

    /// <summary>The desktop the window was moved to.</summary>
    public Guid DesktopId { get; set; }
}
