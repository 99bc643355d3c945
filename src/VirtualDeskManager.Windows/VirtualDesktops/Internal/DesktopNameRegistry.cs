using Microsoft.Win32;

namespace VirtualDeskManager.Windows.VirtualDesktops.Internal;

/// <summary>
/// Reads Explorer's record of the virtual desktops under
/// <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops</c>: the desktop ids in
/// order, the current one, and the names the user gave them.
/// </summary>
internal static class DesktopNameRegistry
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops";

    /// <summary>
    /// The ids of the desktops in their order, or an empty list when the registry cannot be read.
    /// </summary>
    public static IReadOnlyList<Guid> ReadDesktopIds()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, false);
            // REG_BINARY holding one 16-byte GUID per desktop.
            if (key?.GetValue("VirtualDesktopIDs") is not byte[] bytes)
                return Array.Empty<Guid>();

            var ids = new List<Guid>(bytes.Length / 16);
            for (var offset = 0; offset + 16 <= bytes.Length; offset += 16)
                ids.Add(new Guid(bytes.AsSpan(offset, 16)));
            return ids;
        }
        catch (Exception)
        {
            return Array.Empty<Guid>();
        }
    }

    /// <summary>
    /// The id of the current desktop, or <see langword="null"/> when it is not recorded.
    /// </summary>
    public static Guid? ReadCurrentDesktopId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, false);
            return key?.GetValue("CurrentVirtualDesktop") is byte[] { Length: 16 } bytes
                ? new Guid(bytes)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The name the user gave the desktop, or <see langword="null"/> when it has none.
    /// </summary>
    public static string? ReadName(Guid desktopId)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(DesktopKeyPath(desktopId), false);
            return key?.GetValue("Name") is string name && name.Length > 0 ? name : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Stores the desktop's name where Explorer reads it; <see langword="true"/> on success.
    /// </summary>
    public static bool WriteName(Guid desktopId, string name)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(DesktopKeyPath(desktopId), true);
            key.SetValue("Name", name, RegistryValueKind.String);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Each desktop's own key is named by its id in braces.
    /// </summary>
    private static string DesktopKeyPath(Guid desktopId) =>
        KeyPath + @"\Desktops\" + desktopId.ToString("B").ToUpperInvariant();
}
