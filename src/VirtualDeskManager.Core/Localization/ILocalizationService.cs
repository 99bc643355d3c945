namespace VirtualDeskManager.Core.Localization;

/// <summary>
/// The translation catalog: the language in use, and each text by its key.
/// </summary>
public interface ILocalizationService
{
    /// <summary>The language whose texts are served now.</summary>
    LanguageInfo Current { get; }

    /// <summary>The same as <see cref="Get(string)"/>, for bindings.</summary>
    string this[string key] { get; }

    /// <summary>The text for a key, in the current language, else English, else the key itself.</summary>
    string Get(string key);

    /// <summary>The text for a key with its {0} placeholders filled in.</summary>
    string Format(string key, params object?[] arguments);

    /// <summary>Switches to a language by code, or to the system's with "auto".</summary>
    void Use(string code);
}
