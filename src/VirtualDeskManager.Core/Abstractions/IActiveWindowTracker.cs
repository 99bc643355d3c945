/*
 * Defines a tracker that is started and stopped, reports a title-bar anchor through AnchorChanged,
 * and exposes settable offset and size values.
 */
using VirtualDeskManager.Core.Models;
using System;

namespace VirtualDeskManager.Core.Abstractions;

public sealed class TitleBarAnchorEventArgs : EventArgs
{
    public TitleBarAnchorEventArgs(TitleBarAnchor? anchor)
    {
        Anchor = anchor;
    }

    /// <summary>
    /// Nullable, so AnchorChanged handlers must cope with an event that carries no anchor.
    /// </summary>
    public TitleBarAnchor? Anchor { get; }
}

public interface IActiveWindowTracker
{
    bool IsRunning { get; }

    int ExtraOffset { get; set; }

    int SizePercent { get; set; }

    event EventHandler<TitleBarAnchorEventArgs> AnchorChanged;

    void Start();

    void Stop();

    void Refresh();
}
