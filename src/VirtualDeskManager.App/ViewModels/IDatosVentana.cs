/*
 * Declares the window's non-view operations: saving, opening settings at an optional section, a
 * dark-theme flag, and listing, switching, creating, removing and renaming desktops or moving a
 * window to one.
 */
using System.Collections.Generic;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>
/// The window's non-view services: settings, theme and desktop operations.
/// </summary>
public interface IDatosVentana
{
    void Save();

    void OpenSettings(string? section = null);

    bool Dark { get; set; }

    IReadOnlyList<EscritorioDatos> Desktops();

    string? SwitchDesktop(System.Guid desktop);

    string? CreateDesktop();

    EliminacionEscritorio? DescribeRemoval(System.Guid desktop, int windows);

    string? RemoveDesktop(System.Guid desktop);

    string? RenameDesktop(System.Guid desktop, string name);

    string? MoveWindowToDesktop(nint window, System.Guid desktop);

    object? Settings { get; }
}
