using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Hotkeys;

/// <summary>
/// Turns a captured virtual key into the printable symbol the current keyboard layout gives it.
/// </summary>
/// <remarks>
/// A virtual key names a position on the keyboard rather than the symbol printed on it. For
/// punctuation keys the current layout tells what that key is called here, which matches what
/// the user typed.
/// </remarks>
public static class KeyNames
{
    /// <summary>
    /// The symbol the key produces with no modifier held, or <c>null</c> when the key is not a
    /// punctuation key or the layout yields no printable character for it.
    /// </summary>
    public static string? Resolve(HotkeyKey key)
    {
        if (!NeedsLayout(key))
        {
            return null;
        }

        try
        {
            // MAPVK_VK_TO_CHAR sets the top bit for dead keys; masking it keeps the base
            // character, so an accent key still gets a name.
            var character = User32.MapVirtualKey((uint)key, User32.MAPVK_VK_TO_CHAR) & 0x7FFF;
            // Control characters and space give no visible label, so they return null.
            return character > 0x20 ? ((char)character).ToString() : null;
        }
        catch (Exception)
        {
            // Without a translation the raw name is the best that exists.
            return null;
        }
    }

    /// <summary>
    /// Punctuation moves between physical keys from one layout to the next, so only those keys
    /// are translated.
    /// </summary>
    private static bool NeedsLayout(HotkeyKey key)
    {
        // 0xBA–0xC0 and 0xDB–0xDF are the OEM punctuation ranges; 0xE2 is the extra key some
        // layouts have beside left Shift.
        return (int)key is
            >= 0xBA and <= 0xC0                  // ; = , - . / `
             or >= 0xDB and <= 0xDF or 0xE2;     // [ \ ] ' OEM_8 OEM_102
    }
}
