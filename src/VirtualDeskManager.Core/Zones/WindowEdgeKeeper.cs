namespace VirtualDeskManager.Core.Zones;

using VirtualDeskManager.Core.Abstractions;

/// <summary>
/// Makes windows placed in zones meet edge to edge: square corners and no border, and puts back
/// what each window had when zones or seamless edges are turned off.
/// </summary>
public sealed class WindowEdgeKeeper
{
    private readonly IWindowManager _windows;
    private readonly object _gate = new();

    /// <summary>The corner preference each changed window had; null when it could not be read.</summary>
    private readonly Dictionary<nint, int?> _original = new();

    public WindowEdgeKeeper(IWindowManager windows)
    {
        _windows = windows;
    }

    public void MakeFlush(nint hwnd)
    {
        lock (_gate)
        {
            // Only the first call remembers, so a second flush does not record the square corners
            // as the original.
            if (!_original.ContainsKey(hwnd))
            {
                _original[hwnd] = _windows.GetCornerPreference(hwnd);
            }
        }

        _windows.SetSquareCorners(hwnd, true);
        _windows.SetBorderVisible(hwnd, false);
    }

    public void RestoreAll()
    {
        KeyValuePair<nint, int?>[] changed;
        lock (_gate)
        {
            changed = _original.ToArray();
            _original.Clear();
        }

        foreach (var (hwnd, preference) in changed)
        {
            if (!_windows.IsWindow(hwnd))
            {
                continue;
            }

            if (preference is { } value)
            {
                _windows.SetCornerPreference(hwnd, value);
            }
            else
            {
                _windows.SetSquareCorners(hwnd, false);
            }

            _windows.SetBorderVisible(hwnd, true);
        }
    }
}
