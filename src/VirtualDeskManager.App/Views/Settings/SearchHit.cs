namespace VirtualDeskManager.App.Views.Settings;

/// <summary>
/// Un resultado del buscador: el ajuste encontrado, su sección y la ruta de
/// grupos en la que vive, para mostrarla y para poder abrirlo desde allí.
/// </summary>
public sealed class SearchHit(SettingItem item, SettingsSection section, string path)
{
    public SettingItem Item { get; } = item;

    public SettingsSection Section { get; } = section;

    public string Path { get; } = path;

    /// <summary>
    /// Items with no header fall back to their path so the result button is never blank.
    /// </summary>
    public string Header => string.IsNullOrWhiteSpace(Item.Header) ? Path : Item.Header;

    public string Description => Item.Description;

    public string Glyph => Section.Glyph;
}
