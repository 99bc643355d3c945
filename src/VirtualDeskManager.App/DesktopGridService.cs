using System.Windows.Threading;
using VirtualDeskManager.App.Views;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App;

/// <summary>
/// Implements <see cref="IDesktopGridView"/> by driving the single,
/// lazily-created <see cref="DesktopGridWindow"/>.
/// </summary>
public sealed class DesktopGridService(Dispatcher dispatcher, Func<DesktopGridWindow> create,
    IAppLogger? logger = null) : IDesktopGridView, IDisposable
{
    // The window is built on this dispatcher; its fade storyboards are driven
    // by its clock, so they only run while this thread is pumping messages.
    private readonly Dispatcher _dispatcher = dispatcher;
    private readonly Func<DesktopGridWindow> _create = create;
    private readonly IAppLogger _logger = logger ?? NullAppLogger.Instance;

    private DesktopGridWindow? _window;
    private bool _disposed;

    /// <inheritdoc />
    public bool IsOpen => !_disposed && _dispatcher.Invoke(() => _window is { IsOpen: true });

    /// <inheritdoc />
    public void Prewarm() => _dispatcher.Invoke(() => Ensure().Prewarm());

    /// <inheritdoc />
    public OperationResult Show() => Run(window => window.ShowGrid());

    /// <inheritdoc />
    public OperationResult Hide() => Run(window => window.HideGrid());

    /// <summary>
    /// Every window call runs on the dispatcher that owns the window, and any exception is logged
    /// and returned as a failure instead of thrown.
    /// </summary>
    private OperationResult Run(Action<DesktopGridWindow> action)
    {
        if (_disposed)
        {
            return OperationResult.Fail("The application is shutting down.");
        }

        try
        {
            // Invoke blocks the caller until the action has run, so the result reflects the
            // finished call.
            _dispatcher.Invoke(() => action(Ensure()));
            return OperationResult.Ok();
        }
        catch (Exception ex)
        {
            _logger.Error("DesktopOperationFailed", ex, ("Where", "DesktopGridService"));
            return OperationResult.Fail(ex.Message);
        }
    }

    // Built on demand, so a user who never opens the grid never pays its
    // start-up cost; closing it only hides it, so the next open is instant.
    private DesktopGridWindow Ensure() => _window ??= _create();

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before the window closes, so calls arriving meanwhile fail rather than create a new
        // window.
        _disposed = true;
        _dispatcher.Invoke(() =>
        {
            _window?.Close();
            _window = null;
        });
    }
}
