using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>
///     Un color de la paleta que se ofrece para una zona.
/// </summary>
public sealed class ColourPreset
{
    private ColourPreset(string key, string hex)
    {
        Key = key;
        Hex = hex;
    }

    public string Key { get; }

    public string Hex { get; }

    public string Display => Loc.Get("Colour." + Key);

    /// <summary>
    ///     Los ocho colores de la paleta, en su orden.
    /// </summary>
    public static IEnumerable<ColourPreset> All()
    {
        yield return new("Grey", "#808080");
        yield return new("Blue", "#3B82F6");
        yield return new("Green", "#22C55E");
        yield return new("Red", "#EF4444");
        yield return new("Orange", "#F59E0B");
        yield return new("Purple", "#A855F7");
        yield return new("White", "#FFFFFF");
        yield return new("Black", "#202020");
    }

    public override string ToString() => Display;
}
