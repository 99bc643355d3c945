using System.Runtime.InteropServices;

using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Native;

/// <summary>
/// Queries the time since the last user input.
/// </summary>
public static class UserIdle
{
    /// <summary>
    /// Returns the elapsed user idle time.
    /// </summary>
    public static TimeSpan Elapsed()
    {
        var info = new User32.LASTINPUTINFO
        {
            cbSize = (uint)Marshal.SizeOf<User32.LASTINPUTINFO>()
        };

        // On failure the caller sees zero idle time rather than an exception.
        if (!User32.GetLastInputInfo(ref info))
        {
            return TimeSpan.Zero;
        }

        // Tick counts are 32-bit and wrap about every 49.7 days; the unchecked uint subtraction
        // still gives the right span across a wrap, e.g. 5 - 4294967291 as uint is 10 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)info.dwTime)));
    }
}
