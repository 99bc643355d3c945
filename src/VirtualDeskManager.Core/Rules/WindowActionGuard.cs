using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Rules;

/// <summary>
/// Decides whether a rule may be enforced on a window right now.
///
/// The first enforcement of a window is always allowed; every later one only when the
/// signature of the rule inputs has changed since the last enforcement, and never while
/// an enforcement on that window is still in progress.
/// </summary>
public sealed class WindowActionGuard
{
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by window handle, so a reused handle inherits the old entry unless Forget was called.
    /// </summary>
    private readonly Dictionary<nint, Entry> _entries = new();

    public WindowActionGuard(Func<DateTimeOffset>? clock = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Whether enforcement may start on this window, recording the signature when it does.
    /// True on first sight; after that only when the signature differs from the last one.
    /// </summary>
    public bool TryBegin(nint hwnd, string signature)
    {
        // The clock is read before taking the lock, so a slow clock never holds up other callers.
        var now = _clock();
        lock (_gate)
        {
            if (_entries.TryGetValue(hwnd, out var existing))
            {
                if (existing.InFlight)
                {
                    // Enforcement is in progress; a nested re-entry would race with itself.
                    return false;
                }

                if (string.Equals(existing.Signature, signature, StringComparison.Ordinal))
                {
                    // Same signature means the rule inputs have not changed since the last
                    // enforcement, so it is not repeated.
                    return false;
                }
            }
            else
            {
                // Pruning runs only when a new window is added. Known windows never trigger it.
                PruneIfNeeded(now);
                existing = new Entry();
                _entries[hwnd] = existing;
            }

            existing.InFlight = true;
            // The signature is recorded when enforcement starts, so even an enforcement that fails
            // is not retried until the signature changes.
            existing.Signature = signature;
            existing.AppliedAt = now;
            return true;
        }
    }

    /// <summary>Marks enforcement on a window finished. The signature stays, that is what prevents a repeat.</summary>
    public void End(nint hwnd)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(hwnd, out var entry))
            {
                entry.InFlight = false;
                // AppliedAt is refreshed at the end, so pruning measures age from when enforcement
                // finished.
                entry.AppliedAt = _clock();
            }
        }
    }

    /// <summary>Forget a window entirely, so a handle that gets reused starts clean.</summary>
    public void Forget(nint hwnd)
    {
        lock (_gate)
        {
            _entries.Remove(hwnd);
        }
    }

    /// <summary>Forget every window.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    private void PruneIfNeeded(DateTimeOffset now)
    {
        if (_entries.Count < MaxTrackedWindows)
        {
            return;
        }
        // First pass: drop entries that are not in flight and were last applied more than five
        // minutes ago.
        foreach (var key in _entries.Where(pair => !pair.Value.InFlight && now - pair.Value.AppliedAt > TimeSpan.FromMinutes(5)).Select(pair => pair.Key).ToList())
        {
            _entries.Remove(key);
        }
        if (_entries.Count < MaxTrackedWindows)
        {
            return;
        }
        // Still full of recent windows: drop the oldest.
        foreach (var key in _entries.Where(pair => !pair.Value.InFlight).OrderBy(pair => pair.Value.AppliedAt).Take(MaxTrackedWindows / 2).Select(pair => pair.Key).ToList())
        {
            _entries.Remove(key);
        }
    }

    /// <summary>Generous: a window that is closed is normally Forgotten, this only caps a pathological run.</summary>
    private const int MaxTrackedWindows = 512;

    private sealed class Entry
    {
        /// <summary>
        /// The empty default is never compared, because TryBegin sets the signature before
        /// returning true.
        /// </summary>
        public string Signature { get; set; } = "";

        public DateTimeOffset AppliedAt { get; set; }

        public bool InFlight { get; set; }
    }
}
