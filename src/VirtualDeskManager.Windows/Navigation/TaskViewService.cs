using System.Text;

using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Navigation;

/// <summary>
/// Opens and dismisses the Task View overlay by sending key events to the shell.
/// </summary>
public sealed class TaskViewService : ITaskViewService
{
    /// <remarks>
    /// Class name of the window that is in the foreground while Task View is open.
    /// </remarks>
    private const string TaskViewClass = "XamlExplorerHostIslandWindow";

    private readonly IAppLogger _logger;

    public TaskViewService(IAppLogger? logger = null)
    {
        // A missing logger becomes the null logger, so the methods log without checking.
        _logger = logger ?? NullAppLogger.Instance;
    }

    /// <inheritdoc />
    public bool IsOpen
    {
        get
        {
            var foreground = User32.GetForegroundWindow();
            // No foreground window counts as closed.
            if (foreground == nint.Zero) return false;

            // 64 characters hold the 28-character class name; a longer name is cut short and
            // cannot match.
            var name = new StringBuilder(64);
            return User32.GetClassName(foreground, name, name.Capacity) > 0
                && string.Equals(name.ToString(), TaskViewClass, System.StringComparison.Ordinal);
        }
    }

    /// <inheritdoc />
    public OperationResult Show()
    {
        // Already open counts as success and nothing is sent.
        if (IsOpen) return OperationResult.Ok();

        // Plain Win+Tab, NOT Win+Ctrl+Tab.
        var result = ShellShortcut.SendWin(NativeConstants.VK_TAB);
        if (result.IsSuccess)
            _logger.Info("DesktopOperation", ("Operation", "Show"), ("What", "TaskView"));

        return result;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Escape is the key Task View provides for leaving it without choosing a window,
    /// so that is what is sent.
    /// </remarks>
    public OperationResult Hide()
    {
        // Escape would otherwise reach whatever window is in front, so a closed Task View is
        // reported rather than ignored.
        if (!IsOpen)
            return OperationResult.Conflicted("Task View is not open.");

        var result = ShellShortcut.SendPlain(NativeConstants.VK_ESCAPE);
        if (!result.IsSuccess) return result;

        _logger.Info("DesktopOperation", ("Operation", "Hide"), ("What", "TaskView"));
        return result;
    }
}
