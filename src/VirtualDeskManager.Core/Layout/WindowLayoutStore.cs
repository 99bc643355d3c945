namespace VirtualDeskManager.Core.Layout;

using VirtualDeskManager.Core.Models;

/// <summary>
/// Recordatorio de dónde tenía cada escritorio su disposición de ventanas, para verla aparecer la
/// próxima vez que se parecía a la de ahora. Siempre por un <see cref="DisplayFingerprint" />: mezclar
/// distribuciones de pantalla distintas colocaría cada ventana donde no iba.
/// </summary>
/// <remarks>
/// Sin estado: quien llama guarda la lista y aplica las colocaciones que devuelve <see cref="Match" />.
/// </remarks>
public static class WindowLayoutStore {
    /// <summary>Distribuciones distintas recordadas a la vez; se conservan las más recientes.</summary>
    public const int MaximumRememberedLayouts = 8;

    /// <summary>
    /// Las colocaciones a aplicar para llevar el escritorio de <paramref name="windows" /> a
    /// <paramref name="snapshot" />. Reparto por grados de confianza: primero la ventana del mismo proceso
    /// y con la misma clase y nombre, luego la del mismo proceso y clase a secas (el navegador cambió de
    /// pestaña) y por último la del mismo proceso. Cada ventana y cada colocación se usan una vez.
    /// </summary>
    /// <remarks>
    /// Las ventanas que ya están donde deben se quedan fuera, y las minimizadas también.
    /// </remarks>
    public static IReadOnlyList<PlacementRestore> Match(
        WindowLayoutSnapshot snapshot,
        IReadOnlyList<WindowInfo> windows) {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(windows);

        // Each handle and each placement is claimed at most once across all passes, so a stricter
        // pass wins before a looser one can take the same window.
        var matches = new List<PlacementRestore>();
        var usedWindows = new HashSet<nint>();
        // By reference: two saved windows with identical placements are two placements to fill.
        var usedPlacements = new HashSet<WindowPlacement>(ReferenceEqualityComparer.Instance);

        // A window of the process already at a placement keeps it, with nothing to move, so no
        // other window of that process is moved on top of it.
        foreach (var placement in snapshot.Placements) {
            var inPlace = windows.FirstOrDefault(candidate =>
                !usedWindows.Contains(candidate.Handle)
                && !candidate.IsMinimized
                && !IsWorthMoving(candidate, placement)
                && SameProcess(candidate, placement));
            if (inPlace is not null) {
                usedWindows.Add(inPlace.Handle);
                usedPlacements.Add(placement);
            }
        }

        // Passes run strictest first: process, class and exact title; then process and class; then
        // process alone. Reordering them would let a loose match steal a window that had an exact
        // one.
        Func<WindowInfo, WindowPlacement, bool>[] passes = [
            (window, placement) => SameProcess(window, placement)
                && SameClass(window, placement)
                && string.Equals(window.Title, placement.Title, StringComparison.Ordinal),
            (window, placement) => SameProcess(window, placement) && SameClass(window, placement),
            SameProcess];

        // Placements are walked in snapshot order within a pass, so with two same-process windows
        // the earlier placement gets the first eligible window in the list.
        foreach (var pass in passes) {
            foreach (var placement in snapshot.Placements) {
                if (usedPlacements.Contains(placement)) {
                    continue;
                }

                // A minimized window is never claimed, so the placement may fall to a later, looser
                // candidate; a window in place was claimed above.
                var window = windows.FirstOrDefault(candidate =>
                    !usedWindows.Contains(candidate.Handle)
                    && IsWorthMoving(candidate, placement)
                    && pass(candidate, placement));
                if (window is null) {
                    continue;
                }

                usedWindows.Add(window.Handle);
                usedPlacements.Add(placement);
                matches.Add(new PlacementRestore(window.Handle, placement));
            }
        }

        return matches;
    }

    /// <summary>
    /// Una ventana está donde tiene que estar si sus límites y su estado de visualización son
    /// los de la colocación. Si algo de eso varía, moverla lo arregla; si no, no se toca.
    /// </summary>
    private static bool IsWorthMoving(WindowInfo window, WindowPlacement placement) {
        // Minimized windows are left alone even when their saved state differs, so a restore never
        // un-minimizes anything.
        if (window.IsMinimized) {
            return false;
        }

        var sameBounds = window.Bounds == placement.Bounds;
        var sameState = CurrentState(window) == placement.State;

        // Either a bounds change or a state change alone is enough to move the window.
        return !sameBounds || !sameState;
    }

    /// <summary>El estado de visualización en el que está ahora una ventana, en los tres que se recuerdan.</summary>
    public static WindowVisualState CurrentState(WindowInfo? window) => window switch {
        { IsMinimized: true } => WindowVisualState.Minimized,
        { IsMaximized: true } => WindowVisualState.Maximized,
        _ => WindowVisualState.Normal,
    };

    private static bool SameProcess(WindowInfo window, WindowPlacement placement) {
        // Process names compare case-insensitively; class names and titles below compare
        // ordinally.
        return string.Equals(window.ProcessName, placement.Process, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameClass(WindowInfo window, WindowPlacement placement) {
        return string.Equals(window.ClassName, placement.ClassName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Recuerda una disposición: sustituye a la de su misma distribución y se quedan las
    /// <see cref="MaximumRememberedLayouts" /> más recientes, la más nueva al frente.
    /// </summary>
    public static IReadOnlyList<WindowLayoutSnapshot> Remember(
        IEnumerable<WindowLayoutSnapshot> existing,
        WindowLayoutSnapshot snapshot) {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(snapshot);

        // Any stored layout with the same fingerprint is dropped, so at most one snapshot per
        // display setup survives.
        var others = existing.Where(other => other.Fingerprint != snapshot.Fingerprint).ToList();
        others.Add(snapshot);

        // Newest first by Taken, then capped at 8; the incoming snapshot can itself be cut if it
        // is older than eight others.
        return others
            .OrderByDescending(one => one.Taken)
            .Take(MaximumRememberedLayouts)
            .ToList();
    }

    /// <summary>
    /// La disposición recordada de la distribución dada, y solo de esa: las de otra distribución
    /// colocarían cada ventana donde no iba.
    /// </summary>
    public static WindowLayoutSnapshot? Find(
        IEnumerable<WindowLayoutSnapshot> snapshots,
        DisplayFingerprint fingerprint) {
        ArgumentNullException.ThrowIfNull(snapshots);

        // An unknown fingerprint never matches, even if a stored snapshot carries the same unknown
        // value.
        if (!fingerprint.IsKnown) {
            return null;
        }

        // Remember keeps one entry per fingerprint, so the first hit is the only one.
        return snapshots.FirstOrDefault(snapshot => snapshot.Fingerprint == fingerprint);
    }
}

/// <summary>Dónde estaba una ventana, lo suficiente para reconocerla y volverla a poner.</summary>
public sealed record WindowPlacement(
    string Process,
    string ClassName,
    string Title,
    WindowBounds Bounds,
    WindowVisualState State) {
    public override string ToString() => $"{Process} \"{Title}\" {Bounds} {State}";
}

/// <summary>
/// La disposición observada en un escritorio, con quién era la pantalla en ese momento, guardada con
/// su <see cref="DisplayFingerprint" />.
/// </summary>
public sealed record WindowLayoutSnapshot(
    DisplayFingerprint Fingerprint,
    DateTimeOffset Taken,
    IReadOnlyList<WindowPlacement> Placements) {
    public override string ToString() => $"{Fingerprint} ({Placements.Count} ventanas, {Taken:g})";
}

/// <summary>Una ventana localizada y la colocación que le corresponde.</summary>
public sealed record PlacementRestore(nint Handle, WindowPlacement Placement);
