using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Console;

/// <summary>
///     A drop down console built on Windows Terminal or a plain console host. The selected shell
///     is started in a terminal window of its own, that window is found as the new visible window
///     owned by a terminal process, and it is then restyled into a frameless, translucent tool
///     window that can be placed topmost, hidden and focused. Disposal restores the window's own
///     styles and closes the process that was started.
/// </summary>
public sealed class DropDownTerminal : IDisposable
{
    /// <summary>
    /// Bits cleared from the window style to drop the caption, border and sizing frame; the
    /// constant is the combined WS_OVERLAPPEDWINDOW frame bits, so the client area is all that
    /// remains.
    /// </summary>
    private const long Frame = 0x00CF0000L;
    private readonly IAppLogger _logger;
    private Process? _process;
    /// <summary>
    /// Captured once in Restyle before any change, so Restore can put back exactly what the host
    /// set.
    /// </summary>
    private long _originalStyle;
    private long _originalExStyle;
    private bool _restyled;

    /// <summary>
    ///     Builds the drop down console.
    /// </summary>
    public DropDownTerminal(IAppLogger? logger = null)
    {
        _logger = logger ?? NullAppLogger.Instance;
    }

    public nint Handle { get; private set; }

    /// <summary>
    /// A handle alone is not enough: the terminal can close its own window, after which the stored
    /// handle is stale and every call below must be skipped.
    /// </summary>
    public bool IsAlive => Handle != 0 && User32.IsWindow(Handle);

    /// <summary>
    ///     Starts the selected shell in its own terminal window and restyles it into the drop down.
    ///     Window Terminal hands the tab to its running instance and exits almost at once, so the
    ///     console window is identified by what appears that was not there before, owned by an
    ///     actual terminal process, rather than by the process that was started.
    /// </summary>
    public OperationResult Start(DropDownConsoleSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A second Start while the window lives is a no-op, so the original styles captured
        // earlier are never overwritten by the already restyled ones.
        if (IsAlive)
        {
            return OperationResult.Ok();
        }

        var (program, arguments) = CommandFor(settings);
        if (program.Length == 0)
        {
            return OperationResult.Fail("No shell is configured for the drop down console.");
        }

        // The snapshot must be taken before the launch; a window visible here can never be chosen
        // as the console.
        var before = VisibleWindows();
        // One second of slack so a host process whose start time rounds just before the launch
        // still counts as a stray if no window appears.
        var since = DateTime.Now.AddSeconds(-1);
        // A console closed by its user leaves the earlier process object behind.
        _process?.Dispose();
        try
        {
            _process = Process.Start(new ProcessStartInfo { FileName = program, Arguments = arguments, UseShellExecute = false });
        }
        catch (Exception exception)
        {
            _logger.Error(
                LogEvents.DesktopOperationFailed,
                exception,
                ("Where", "Start"), ("Shell", program));

            return OperationResult.Fail($"{program} could not be started: {exception.Message}");
        }

        // Eight seconds covers a cold Windows Terminal start; on timeout nothing of this launch is
        // kept.
        var window = WaitForNewTerminalWindow(before, TimeSpan.FromSeconds(8));
        if (window == 0)
        {
            // Strays are closed before Kill, because Kill only reaches the started process, which
            // under Windows Terminal may already have exited.
            KillStrays(since);
            Kill();
            return OperationResult.Fail($"{program} started but no terminal window of its own appeared.");
        }

        Handle = window;
        Restyle(settings);
        _logger.Info(
            LogEvents.DesktopOperation,
            ("Operation", "Start"), ("What", "DropDownConsole"), ("Shell", program), ("Window", "0x" + window.ToString("X")));

        return OperationResult.Ok();
    }

    private static (string Program, string Arguments) CommandFor(DropDownConsoleSettings settings)
    {
        // Cmd maps to an empty program so that Windows Terminal opens its default profile; without
        // Windows Terminal it falls back to cmd.exe below.
        var program = settings.Shell switch
        {
            ConsoleShell.PowerShell => "powershell.exe",
            ConsoleShell.PowerShellCore => "pwsh.exe",
            ConsoleShell.Cmd => "",
            ConsoleShell.Custom => settings.CustomCommand.Trim(),
            _ => "cmd.exe"
        };

        // An empty custom command yields an empty program, which Start reports as not configured
        // rather than opening a default shell.
        if (settings.Shell == ConsoleShell.Custom && program.Length == 0)
        {
            return ("", "");
        }

        if (HasWindowsTerminal())
        {
            // "-w new" forces a separate window instead of a tab in an existing one, so a
            // genuinely new window appears to be found.
            return ("wt.exe", program.Length == 0 ? "-w new" : $"-w new {program}");
        }

        return settings.Shell == ConsoleShell.Cmd ? ("cmd.exe", "") : (program, "");
    }

    /// <summary>
    ///     Whether Windows Terminal's <c>wt.exe</c> can be found on the PATH. Without it the plain
    ///     console shells are started directly.
    /// </summary>
    private static bool HasWindowsTerminal()
    {
        try
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            if (path == null)
            {
                return false;
            }

            // Empty PATH entries are skipped, since combining one with the file name would test
            // the current directory.
            foreach (var directory in path.Split(Path.PathSeparator))
            {
                if (directory.Length > 0 && File.Exists(Path.Combine(directory, "wt.exe")))
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    ///     The top level windows that are visible right now.
    /// </summary>
    private static HashSet<nint> VisibleWindows()
    {
        var windows = new HashSet<nint>();
        User32.EnumWindows((hwnd, _) =>
        {
            if (User32.IsWindowVisible(hwnd))
            {
                windows.Add(hwnd);
            }

            return true;
        }, 0);

        return windows;
    }

    private nint WaitForNewTerminalWindow(HashSet<nint> before, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end)
        {
            foreach (var hwnd in VisibleWindows())
            {
                // Windows without a title are skipped, which passes over transient windows that
                // appear untitled during startup.
                if (before.Contains(hwnd) || User32.GetWindowTextLength(hwnd) == 0)
                {
                    continue;
                }

                User32.GetWindowThreadProcessId(hwnd, out var pid);
                if (IsTerminalProcess(pid))
                {
                    return hwnd;
                }
            }

            // Polls ten times a second; the window appears asynchronously after the launch.
            Thread.Sleep(100);
        }

        return 0;
    }

    /// <summary>
    ///     Recognizes the windows of the hosts this drop down console can launch, by the executable
    ///     behind the window rather than by its caption. Caption matching summons something else
    ///     the first time a shell places a title of its own, which Windows Terminal does. Only a
    ///     genuinely new window passes through here; a visible window already on the desktop
    ///     before the shell started is excluded by the before set in WaitForNewTerminalWindow.
    /// </summary>
    private static readonly string[] TerminalProcesses =
        ["WindowsTerminal", "OpenConsole", "conhost", "cmd", "powershell", "pwsh"];

    private bool IsTerminalProcess(uint processId)
    {
        try
        {
            // Matched by image name, so the window found may belong to an already running Windows
            // Terminal rather than to the started process.
            var name = Path.GetFileNameWithoutExtension(Kernel32.GetProcessImagePath(processId));
            foreach (var terminal in TerminalProcesses)
            {
                if (string.Equals(name, terminal, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception exception)
        {
            _logger.Debug(
                LogEvents.NativeApiError,
                ("Where", "IsTerminalProcess"), ("Error", exception.Message));
        }

        return false;
    }

    private void Restyle(DropDownConsoleSettings settings)
    {
        // Both styles are read before either is written, so the saved values are the host's own.
        _originalStyle = User32.GetWindowLongPtr(Handle, User32.GWL_STYLE).ToInt64();
        _originalExStyle = User32.GetWindowLongPtr(Handle, User32.GWL_EXSTYLE).ToInt64();

        var style = _originalStyle & ~Frame;
        User32.SetWindowLongPtr(Handle, User32.GWL_STYLE, (nint)style);

        // WS_EX_TOOLWINDOW keeps the console off the taskbar and Alt+Tab; WS_EX_LAYERED is
        // required before SetLayeredWindowAttributes can apply opacity.
        var exStyle = _originalExStyle | User32.WS_EX_TOOLWINDOW | User32.WS_EX_LAYERED;
        User32.SetWindowLongPtr(Handle, User32.GWL_EXSTYLE, (nint)exStyle);

        // Set before ApplyOpacity so Restore undoes the style change even if the opacity call
        // fails.
        _restyled = true;
        ApplyOpacity(settings);
    }

    /// <summary>
    ///     Sets the configured opacity on the console window.
    /// </summary>
    public void ApplyOpacity(DropDownConsoleSettings settings)
    {
        if (!IsAlive)
        {
            return;
        }

        // Alpha 255 is fully opaque and 0 fully transparent; the colour key argument is ignored
        // with LWA_ALPHA alone.
        if (!User32.SetLayeredWindowAttributes(Handle, 0, settings.Alpha, User32.LWA_ALPHA))
        {
            _logger.Debug(LogEvents.NativeApiError, ("Where", "ApplyOpacity"));
        }
    }

    /// <summary>
    ///     Shows, places and sizes the console over the given rectangle. Topmost, because the drop
    ///     down console is meant to appear over whatever is on the desktop rather than behind it.
    ///     Activating focuses it; not activating leaves focus where it was.
    /// </summary>
    public void Place(LayoutRect rect, bool activate)
    {
        if (!IsAlive)
        {
            return;
        }

        // SWP_SHOWWINDOW both reveals a hidden console and moves it in one call.
        var flags = User32.SWP_SHOWWINDOW | (activate ? 0 : User32.SWP_NOACTIVATE);
        User32.SetWindowPos(Handle, NativeConstants.HWND_TOPMOST, rect.Left, rect.Top, rect.Width, rect.Height, flags);
    }

    public void Hide()
    {
        if (IsAlive)
        {
            User32.ShowWindow(Handle, User32.SW_HIDE);
        }
    }

    public void Focus()
    {
        if (IsAlive)
        {
            User32.SetForegroundWindow(Handle);
        }
    }

    /// <summary>
    ///     The window class of the console.
    /// </summary>
    public string ClassName
    {
        get
        {
            if (!IsAlive)
            {
                return "";
            }

            var builder = new StringBuilder(128);
            return User32.GetClassName(Handle, builder, builder.Capacity) > 0 ? builder.ToString() : "";
        }
    }

    private void Restore()
    {
        // Only a window this instance restyled is touched, and only once.
        if (!_restyled || !IsAlive)
        {
            return;
        }

        try
        {
            User32.SetWindowLongPtr(Handle, User32.GWL_STYLE, (nint)_originalStyle);
            User32.SetWindowLongPtr(Handle, User32.GWL_EXSTYLE, (nint)_originalExStyle);
            // Place made the console topmost; an ordinary window does not stay above all others.
            User32.SetWindowPos(Handle, NativeConstants.HWND_NOTOPMOST, 0, 0, 0, 0,
                NativeConstants.SWP_NOMOVE | NativeConstants.SWP_NOSIZE | User32.SWP_NOACTIVATE);
            // The window is shown again because Hide may have left it invisible, and with its
            // styles restored it becomes an ordinary window.
            User32.ShowWindow(Handle, User32.SW_SHOWNORMAL);
        }
        catch (Exception exception)
        {
            _logger.Error(LogEvents.NativeApiError, exception, ("Where", "Restore"));
        }

        _restyled = false;
    }

    /// <summary>
    ///     Closes the console host processes left behind when no console window appeared: those
    ///     the started process started since the given time that own no window. Windows Terminal
    ///     itself is left alone, because it is a shared application whose other windows and tabs
    ///     would close with it, and so are the hosts of every other console.
    /// </summary>
    private void KillStrays(DateTime since)
    {
        foreach (var name in new[] { "OpenConsole", "conhost" })
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(name);
            }
            catch (Exception)
            {
                continue;
            }

            foreach (var process in processes)
            {
                try
                {
                    // Only hosts the started process began since the launch that own no window are
                    // closed; older hosts, those with a window and those of other programs belong to
                    // other consoles.
                    if (process.StartTime >= since && process.MainWindowHandle == 0
                        && Kernel32.GetParentProcessId((uint)process.Id) is { } parent && parent == _process?.Id)
                    {
                        process.Kill(entireProcessTree: true);
                        _logger.Debug(
                            LogEvents.DesktopOperation,
                            ("Operation", "DropDownConsoleStrayClosed"), ("Process", name), ("Pid", process.Id));
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
    }

    private void Kill()
    {
        try
        {
            if (_process is { HasExited: false })
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception)
        {
            _logger.Debug(
                LogEvents.NativeApiError,
                ("Where", "Kill"), ("Error", exception.Message));
        }

        _process?.Dispose();
        _process = null;
        // The handle is cleared so IsAlive is false and a later Start launches afresh.
        Handle = 0;
    }

    /// <summary>
    ///     Restores the console's own styles and closes the process that was started.
    /// </summary>
    public void Dispose()
    {
        // Restore runs first, while the handle is still set; Kill clears it.
        Restore();
        Kill();
    }
}
