using Microsoft.Win32;

namespace VirtualDeskManager.Windows.Taskbar;

/// <summary>
/// The per-desktop taskbar switch.
/// </summary>
/// <remarks>
/// <para><b>The value is DWORD <c>VirtualDesktopTaskbarFilter</c> under</b>
/// <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced</c>. Zero shows everything;
/// any other value shows only the buttons of the apps open on the current desktop.</para>
/// </remarks>
public static class TaskbarFilter
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string Value = "VirtualDesktopTaskbarFilter";

    /// <returns><see langword="true"/> when the taskbar shows only the current desktop's apps.</returns>
    /// <remarks>
    /// <para><b>Absent means filtering is on.</b> A missing or non-DWORD value is treated as on.</para>
    /// <para><b>Unreadable means off.</b> A registry failure is reported as off.</para>
    /// </remarks>
    public static bool ShowsOnlyCurrentDesktop()
    {
        try
        {
            using var branch = Registry.CurrentUser.OpenSubKey(Key);
            var value = branch?.GetValue(Value);
            // Only a DWORD arrives as int; a missing value or any other type counts as filtering
            // on.
            return value is not int flag || flag != 0;
        }
        catch (Exception)
        {
            // The catch makes a registry failure read as filtering off, even though a missing
            // value reads as on.
            return false;
        }
    }
}
