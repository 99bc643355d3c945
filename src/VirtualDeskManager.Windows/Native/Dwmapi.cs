using System.Runtime.InteropServices;

using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Windows.Native;

/// <summary>
/// P/Invoke declarations for dwmapi.dll.
/// </summary>
public static class Dwmapi
{
    /// <remarks>
    /// The bounds of the window's caption buttons.
    /// </remarks>
    public const int DWMWA_CAPTION_BUTTON_BOUNDS = 5;
    /// <summary>
    /// The visible frame rectangle, read by TryGetVisibleBounds instead of the window rect.
    /// </summary>
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    // DwmUpdateThumbnailProperties' dwFlags (DWM_TNP_*).
    public const int DWM_TNP_RECTDESTINATION = 0x00000001;
    public const int DWM_TNP_RECTSOURCE = 0x00000002;
    public const int DWM_TNP_OPACITY = 0x00000004;
    public const int DWM_TNP_VISIBLE = 0x00000008;
    public const int DWM_TNP_SOURCECLIENTAREAONLY = 0x00000010;

    /// <summary>
    /// Per-window corner rounding preference (Windows 11+). Lets the client-drawn
    /// window pick an explicit corner style instead of inheriting DWM's default.
    /// </summary>
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    /// <summary>
    /// Values for DWMWA_WINDOW_CORNER_PREFERENCE: 0 leaves rounding to the system, 1 keeps square
    /// corners.
    /// </summary>
    public const int DWMWCP_DEFAULT = 0;
    public const int DWMWCP_DONOTROUND = 1;

    /// <summary>
    /// Tells DWM to draw the window's *existing* title bar with its dark-mode
    /// palette. This is not a new caption - it recolours the one DWM already
    /// gave the window. Windows 10 1809+ / 11.
    /// </summary>
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>
    /// DWM's own border around the window. <see cref="DWMWA_COLOR_NONE"/> removes it.
    /// </summary>
    public const int DWMWA_BORDER_COLOR = 34;
    /// <summary>
    /// Both sentinels sit above the 24 bits a COLORREF uses for 0x00BBGGRR, so neither can be
    /// mistaken for a real colour.
    /// </summary>
    public const uint DWMWA_COLOR_DEFAULT = 0xFFFFFFFF;
    public const uint DWMWA_COLOR_NONE = 0xFFFFFFFE;

    /// <summary>
    /// The size argument must be Marshal.SizeOf&lt;RECT&gt;() for the rectangle attributes read
    /// through this overload.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = nameof(DwmGetWindowAttribute))]
    public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    /// <summary>
    /// A registered thumbnail stays until it is passed to DwmUnregisterThumbnail.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = nameof(DwmRegisterThumbnail))]
    public static extern int DwmRegisterThumbnail(nint destination, nint source, out nint thumbnail);

    [DllImport("dwmapi.dll", EntryPoint = nameof(DwmUnregisterThumbnail))]
    public static extern int DwmUnregisterThumbnail(nint thumbnail);

    /// <summary>
    /// Only the fields whose DWM_TNP_ bit is set in dwFlags are applied.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = nameof(DwmUpdateThumbnailProperties))]
    public static extern int DwmUpdateThumbnailProperties(nint thumbnail, ref DWM_THUMBNAIL_PROPERTIES properties);

    [DllImport("dwmapi.dll", EntryPoint = nameof(DwmQueryThumbnailSourceSize))]
    public static extern int DwmQueryThumbnailSourceSize(nint thumbnail, out SIZE size);

    [DllImport("dwmapi.dll", EntryPoint = nameof(DwmSetWindowAttribute))]
    public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// A second name for the same export, with an int out parameter; EntryPoint is what binds it to
    /// DwmGetWindowAttribute.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = nameof(DwmGetWindowAttribute))]
    public static extern int DwmGetWindowAttributeInt(nint hwnd, int attribute, out int value, int size);

    // The same export, a different parameter. DWMWA_BORDER_COLOR takes a COLORREF,
    // which is unsigned, and `0xFFFFFFFE` (DWMWA_COLOR_NONE) does not fit
    // in a *signed* 32 bits.
    [DllImport("dwmapi.dll", EntryPoint = nameof(DwmSetWindowAttribute))]
    public static extern int DwmSetWindowAttributeColour(nint hwnd, int attribute, ref uint value, int size);

    /// <summary>
    /// <see langword="null"/> when the attribute is unavailable, which is the case
    /// before Windows 11.
    /// </summary>
    public static int? TryGetCornerPreference(nint hwnd)
    {
        try
        {
            // Any HRESULT other than 0 (S_OK) yields null, the same as a missing dwmapi.dll.
            return DwmGetWindowAttributeInt(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE,
                out var preference, sizeof(int)) == 0
                ? preference : null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sets the window's corner preference (Windows 11+). Older builds reject the
    /// attribute, so the failure is not escalated.
    /// </summary>
    public static bool TrySetCornerPreference(nint hwnd, int preference)
    {
        try
        {
            return DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE,
                ref preference, sizeof(int)) == NativeConstants.S_OK;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recolours the window's existing non-client frame for dark mode.
    /// Where the attribute does not exist the default frame stays.
    /// </summary>
    public static bool TrySetDarkTitleBar(nint hwnd, bool dark)
    {
        // The attribute takes a Win32 BOOL, four bytes holding 1 or 0.
        var value = dark ? 1 : 0;
        try
        {
            return DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE,
                ref value, sizeof(int)) == NativeConstants.S_OK;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shows or hides DWM's border around the window.
    /// </summary>
    public static bool TrySetBorderVisible(nint hwnd, bool visible)
    {
        try
        {
            // uint, not int: COLORREF is unsigned and DWMWA_COLOR_NONE's 0xFFFFFFFE will
            // not fit in a signed 32 bits.
            var value = visible ? DWMWA_COLOR_DEFAULT : DWMWA_COLOR_NONE;
            return DwmSetWindowAttributeColour(hwnd, DWMWA_BORDER_COLOR,
                ref value, sizeof(uint)) == NativeConstants.S_OK;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// The window's *visible* extent in screen pixels, or <see langword="null"/>
    /// when it cannot be obtained.
    /// </summary>
    /// <remarks>
    /// Not <c>GetWindowRect</c>. The frame rect includes the invisible border
    /// Windows 10 and later add around a resizable window for the sake of its
    /// drop shadow, so on most windows it is *larger* than what is on screen.
    /// </remarks>
    public static WindowBounds? TryGetVisibleBounds(nint hwnd)
    {
        try
        {
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS,
                    out var rect, Marshal.SizeOf<RECT>()) != NativeConstants.S_OK)
            {
                return null;
            }

            // RECT's right and bottom edges are exclusive: Left 100, Right 900 gives a width of
            // 800.
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;

            // Empty or inverted rectangles give null, never a zero-size bounds.
            return width > 0 && height > 0
                ? new WindowBounds(rect.Left, rect.Top, width, height)
                : null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// The width of the window's caption buttons in pixels, or <see langword="null"/>
    /// when it cannot be obtained.
    /// </summary>
    public static int? TryGetCaptionButtonsWidth(nint hwnd)
    {
        try
        {
            if (DwmGetWindowAttribute(hwnd, DWMWA_CAPTION_BUTTON_BOUNDS,
                    out var rect, Marshal.SizeOf<RECT>()) != NativeConstants.S_OK)
            {
                return null;
            }

            var width = rect.Width;
            return width > 0 ? width : null;
        }
        catch (Exception)
        {
            // Any exception here gives null, not only a missing dwmapi.dll.
            return null;
        }
    }
}

/// <summary>
/// The properties DwmUpdateThumbnailProperties applies; only those whose DWM_TNP_ bit is set in
/// dwFlags are read.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct DWM_THUMBNAIL_PROPERTIES
{
    public uint dwFlags;
    public RECT rcDestination;
    public RECT rcSource;
    public byte opacity;
    [MarshalAs(UnmanagedType.Bool)] public bool fVisible;
    [MarshalAs(UnmanagedType.Bool)] public bool fSourceClientAreaOnly;
}
