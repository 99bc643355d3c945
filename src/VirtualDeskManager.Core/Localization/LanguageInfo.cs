namespace VirtualDeskManager.Core.Localization;

/// <summary>A language the application can display, named twice: once in its own script and once in English.</summary>
/// <remarks>Both names are kept because the list is read by people who may not read English - "العربية" names Arabic to an Arabic reader, and "Arabic" names it to everyone else.</remarks>
public sealed record LanguageInfo(string Code, string NativeName, string EnglishName, bool IsRightToLeft)
{
    /// <summary>The name the language asks to be called, for example "Français".</summary>
    public override string ToString() => NativeName;
}
