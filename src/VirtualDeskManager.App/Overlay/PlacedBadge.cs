using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App.Overlay;

/// <summary>One badge to paint: its text and where it goes on the screen, in physical pixels.</summary>
public sealed record PlacedBadge(string Text, WindowBounds Bounds);
