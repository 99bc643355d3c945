namespace VirtualDeskManager.Core.Desktops;

/// <summary>
/// Rectángulo de disposición de escritorio. Mantiene los cálculos fuera de la UI para poder
/// probarlos de forma aislada.
/// </summary>
public readonly record struct LayoutRect(int Left, int Top, int Width, int Height) {
    public int Right => Left + Width;

    public int Bottom => Top + Height;

    /// <summary>
    /// Zero or negative in either dimension counts as empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Verdadero si el punto <paramref name="x"/>, <paramref name="y"/> está dentro del rectángulo
    /// (borde izquierdo/superior inclusive, derecho/inferior exclusivo).
    /// </summary>
    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

    /// <summary>Devuelve el rectángulo recortado <paramref name="amount"/> por cada lado, o uno vacío en la misma esquina si no queda nada.</summary>
    public LayoutRect Deflate(int amount) {
        // Amount is taken from both sides, so a width of 100 with amount 10 gives 80.
        var newWidth = Width - amount * 2;
        var newHeight = Height - amount * 2;
        // A negative amount grows the rectangle instead of shrinking it.
        if (newWidth <= 0 || newHeight <= 0) {
            return new LayoutRect(Left, Top, 0, 0);
        }

        return new LayoutRect(Left + amount, Top + amount, newWidth, newHeight);
    }
}
