using System.Collections.Concurrent;
using VirtualDeskManager.Core.Desktops;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

namespace VirtualDeskManager.Windows.Overlay;

/// <summary>
/// Measures a window's free caption band <em>by asking the window what is there</em>, by message.
///
/// The caption is sampled along a horizontal row through its middle, from the right edge leftwards.
/// Each point is hit-tested with <c>WM_NCHITTEST</c>, sent with a timeout; the first run of plain
/// caption answers that is wide enough gives the distance from the right edge. A window that does not
/// answer stops the measurement; the caller then falls back to
/// <see cref="Dwmapi.TryGetCaptionButtonsWidth"/>.
/// </summary>
public static class CaptionProbe
{
    /// <summary>Horizontal distance between two probe points.</summary>
    private const int StepPixels = 6;

    /// <summary>Furthest distance from the right edge that is probed.</summary>
    private const int MaximumScanPixels = 700;

    /// <summary>How long one hit test may wait for the window.</summary>
    private const uint TimeoutMilliseconds = 40;

    private const int MaximumCacheEntries = 256;

    /// <summary>Upper bound for one whole scan.</summary>
    private const long BudgetMilliseconds = 400;

    /// <summary>Caption widths within one bucket share a cache entry.</summary>
    private const int WidthBucket = 64;

    private const uint WmNcHitTest = 0x0084;
    private const uint SmtoAbortIfHung = 0x0002;
    private const int HtCaption = 2;

    private static readonly ConcurrentDictionary<CacheKey, int> Cache = new();
    private readonly record struct CacheKey(nint Handle, int WidthBucket, int CaptionHeight);

    /// <summary>Reserved gap in pixels, or <c>null</c> when measurement failed.</summary>
    /// <param name="requiredFreeWidth">The free band the badge needs,
    /// <see cref="TitleBarLayout.ComputeRequiredFreeWidth"/>.</param>
    public static int? MeasureReservedRight(nint hwnd, WindowBounds caption, int requiredFreeWidth)
    {
        // Widths are grouped in buckets of 64 px. For example, captions 1280 and 1300 wide both
        // fall in bucket 20 and share one measurement.
        var key = new CacheKey(hwnd, caption.Width / WidthBucket, caption.Height);
        // A failed scan is cached as -1, so a window that did not answer is not probed again until
        // the cache is cleared or Forget is called.
        if (Cache.TryGetValue(key, out int cached)) return cached >= 0 ? cached : null; // -1: a cached "none"

        int? result = Scan(hwnd, caption, requiredFreeWidth);

        // This check-then-clear is not atomic, so the count can briefly go a little past the limit
        // when threads race; the whole cache is cleared rather than evicting entries one by one.
        if (Cache.Count > MaximumCacheEntries) Cache.Clear(); // also drops entries of closed windows
        Cache[key] = result ?? -1;

        return result;
    }

    /// <summary>Drops every cached width for a closed window.</summary>
    public static void Forget(nint hwnd)
    {
        foreach (var key in Cache.Keys)
            if (key.Handle == hwnd) Cache.TryRemove(key, out _);
    }

    private static int? Scan(nint hwnd, WindowBounds caption, int requiredFreeWidth)
    {
        // Probing along the middle row of the caption keeps points off the top and bottom resize
        // borders.
        int y = caption.Y + caption.Height / 2;
        // The 40 px kept back at the left end leaves the system icon area unprobed. Captions of 44
        // px or less produce no probe points, so the scan returns null.
        int limit = Math.Min(caption.Width - 40, MaximumScanPixels);
        long deadline = Environment.TickCount64 + BudgetMilliseconds;

        // Offset where the current caption run began; -1 while outside a run.
        int start = -1;

        // The loop starts 4 px in from the right edge, away from the border. Each sample is 6 px
        // further left, so the resolution is 6 px.
        for (int offset = 4; offset < limit; offset += StepPixels)
        {
            // The overall budget limits a window that answers slowly but within the timeout each
            // time: 400 ms against 40 ms per probe.
            if (Environment.TickCount64 > deadline) return null;

            if (!TryHitTest(hwnd, caption.Right - offset, y, out int hit)) return null;

            if (hit == HtCaption)
            {
                if (start < 0) start = offset;

                // The run covers offset minus start plus one step, so it is accepted as soon as it
                // is at least requiredFreeWidth wide. The value returned is the run's right end,
                // which is the reserved gap from the right edge.
                if (offset - start >= requiredFreeWidth) return start;
            }
            else
            {
                start = -1;
            }
        }

        return null;
    }

    private static bool TryHitTest(nint hwnd, int x, int y, out int hit)
    {
        hit = 0;
        // WM_NCHITTEST carries screen coordinates packed as signed 16-bit words: x in the low
        // word, y in the high word. Masking with 0xFFFF keeps negative coordinates on secondary
        // monitors in that form.
        nint lParam = ((y & 0xFFFF) << 16) | (x & 0xFFFF);

        // SMTO_ABORTIFHUNG together with the 40 ms timeout means a hung window fails the probe
        // instead of stalling the caller.
        if (User32.SendMessageTimeout(hwnd, WmNcHitTest, 0, lParam, SmtoAbortIfHung, TimeoutMilliseconds,
                out nint result) == 0)
            return false;

        hit = (int)result;
        return true;
    }
}

/// <summary>
/// A live DWM thumbnail of one window, shown inside another.
/// </summary>
public sealed class DwmThumbnail : IDisposable
{
    private const int DwmTnpRectDestination = 0x1;
    private const int DwmTnpOpacity = 0x4;
    private const int DwmTnpVisible = 0x8;
    private const int DwmTnpSourceClientAreaOnly = 0x10;

    private readonly IAppLogger _logger;
    private nint _handle;
    private LayoutRect _placedAt;
    private byte _opacity;
    private bool _visible;

    private DwmThumbnail(nint handle, nint source, SIZE sourceSize, IAppLogger logger)
    {
        _handle = handle;
        _logger = logger;
        Source = source;
        SourceSize = sourceSize;
    }

    /// <summary>The window being mirrored, kept so the caller can find its thumbnail again.</summary>
    public nint Source { get; }

    public SIZE SourceSize { get; }

    /// <summary>
    /// A zero height, for example from a failed size query, gives a ratio of 0 rather than a
    /// division by zero.
    /// </summary>
    public double AspectRatio => SourceSize.cy <= 0 ? 0 : (double)SourceSize.cx / SourceSize.cy;

    /// <summary>
    /// Registers a live thumbnail of <paramref name="source"/> inside <paramref name="destination"/>.
    /// Returns <c>null</c> when DWM refuses.
    /// </summary>
    public static DwmThumbnail? Register(nint destination, nint source, IAppLogger? logger = null)
    {
        logger ??= NullAppLogger.Instance;

        // DWM cannot mirror a window into itself, so that case and zero handles are turned away
        // before any call.
        if (destination == 0 || source == 0 || destination == source) return null;

        try
        {
            int hr = Dwmapi.DwmRegisterThumbnail(destination, source, out nint handle);
            if (hr != 0 || handle == 0)
            {
                logger.Debug("NativeApiError", ("Where", "DwmRegisterThumbnail"), ("Source", source), ("Result", hr));
                return null;
            }

            SIZE size = default;
            int sizeResult = Dwmapi.DwmQueryThumbnailSourceSize(handle, out SIZE reported);
            // A failed size query yields a size of zero rather than stale contents of the struct.
            if (sizeResult == 0) size = reported;

            return new DwmThumbnail(handle, source, size, logger);
        }
        catch (Exception ex)
        {
            // DWM being unusable must never take a window down with it.
            logger.Error("NativeApiError", ex, ("Where", "Register"), ("Source", source));
            return null;
        }
    }

    /// <summary>
    /// Positions and shows the thumbnail; an empty rectangle hides it. The whole window, not only its
    /// client area, is mirrored.
    /// </summary>
    public void Place(LayoutRect rect, byte opacity = 255)
    {
        if (_handle == 0) return;

        if (rect.IsEmpty)
        {
            Hide();
            return;
        }

        // Re-applying an unchanged geometry is skipped.
        if (_visible && rect == _placedAt && opacity == _opacity) return;

        var properties = new DWM_THUMBNAIL_PROPERTIES
        {
            dwFlags = DwmTnpSourceClientAreaOnly | DwmTnpRectDestination | DwmTnpOpacity | DwmTnpVisible,
            rcDestination = new RECT { Left = rect.Left, Top = rect.Top, Right = rect.Right, Bottom = rect.Bottom },
            opacity = opacity,
            fVisible = true,
            fSourceClientAreaOnly = false
        };

        if (Update(ref properties))
        {
            _placedAt = rect;
            _opacity = opacity;
            _visible = true;
        }
    }

    /// <summary>Hides the thumbnail without unregistering it.</summary>
    public void Hide()
    {
        if (_handle == 0 || !_visible) return;

        // Only the visibility flag is sent, so the destination and opacity stay as they were for
        // the next Place.
        var properties = new DWM_THUMBNAIL_PROPERTIES { dwFlags = DwmTnpVisible, fVisible = false };
        if (Update(ref properties)) _visible = false;
    }

    private bool Update(ref DWM_THUMBNAIL_PROPERTIES properties)
    {
        try
        {
            return Dwmapi.DwmUpdateThumbnailProperties(_handle, ref properties) == 0;
        }
        catch (Exception ex)
        {
            _logger.Error("NativeApiError", ex, ("Where", "Update"), ("Source", Source));
            return false;
        }
    }

    public void Dispose()
    {
        if (_handle == 0) return;

        try
        {
            Dwmapi.DwmUnregisterThumbnail(_handle);
        }
        catch (Exception ex)
        {
            _logger.Debug("NativeApiError", ("Where", "Dispose"), ("Error", ex.Message));
        }

        // The handle is cleared even if unregistering threw, so Dispose runs only once and later
        // Place or Hide calls do nothing.
        _handle = 0;
        _visible = false;
    }
}
