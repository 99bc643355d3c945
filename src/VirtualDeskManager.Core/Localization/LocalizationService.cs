using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VirtualDeskManager.Core.Localization;

/// <summary>
/// Look a string up from anywhere, without threading a service through every constructor.
/// </summary>
/// <remarks>
/// <para>The places that need a translated word most are often the ones that have nothing to receive a service with - a tray menu built at start-up, an enum's display name, a static helper. The instance behind the statics is the same one the interface uses, so a language change reaches both.</para>
/// </remarks>
public static class Loc
{
    /// <summary>The instance behind the statics, exposed for the places that hold one properly - bindings in particular, which want an object to bind to rather than a method to call.</summary>
    public static LocalizationService Instance { get; } = new();

    /// <summary><see cref="LocalizationService.Get(string)"/> on the shared instance.</summary>
    public static string Get(string key) => Instance.Get(key);

    /// <summary><see cref="LocalizationService.Format(string, object[])"/> on the shared instance.</summary>
    public static string Format(string key, params object?[] arguments) => Instance.Format(key, arguments);
}

/// <summary>
/// Reads translations out of embedded JSON and keeps them current when the user switches language.
/// </summary>
/// <remarks>
/// <para><b>Why JSON.</b> JSON can also be loaded from a <i>file</i>, which lets a translation be corrected by dropping a file into the override directory.</para>
/// <para><b>Embedded with user files over the top.</b> The embedded catalog is the default; a file in the override directory overrides it key by key, so a partial override is enough.</para>
/// </remarks>
public sealed class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    /// <summary>The sentinel language code that means "whatever the OS uses".</summary>
    public const string AutomaticCode = "auto";

    /// <summary>The language every key is written in first, and the fallback when another has not caught up.</summary>
    public const string FallbackCode = "en";

    /// <summary>
    /// Comments and trailing commas are allowed so a hand-edited override file still parses; a
    /// stricter parse would drop the whole file to the catalog below it.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private const string ResourcePrefix = "VirtualDeskManager.Core.Localization.Strings.";

    /// <summary>
    /// Guards the catalog cache and the swap of _strings, so Get always reads a current/fallback
    /// pair taken together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cache keyed case-insensitively, so "FR" and "fr" share one loaded catalog; it is emptied only
    /// when the override directory is set, so an override file edited after first load is not reread.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _catalogs = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<string, string> _strings;
    private IReadOnlyDictionary<string, string> _fallback;
    private string? _overrideDirectory;

    /// <summary>Create the service, load English, and start in English.</summary>
    public LocalizationService(string? overrideDirectory = null)
    {
        _overrideDirectory = overrideDirectory;
        // English is loaded before anything else because every other catalog falls back to it;
        // _fallback is reassigned only when the override directory is set.
        _fallback = LoadCatalog(FallbackCode);
        _strings = _fallback;
        Current = Find(FallbackCode)!;
    }

    /// <summary>Every language this build knows, English first.</summary>
    public IReadOnlyList<LanguageInfo> AvailableLanguages { get; } =
    [
        new("en", "English", "English", false),
        new("zh", "中文（简体）", "Chinese (Simplified)", false),
        new("hi", "हिन्दी", "Hindi", false),
        new("es", "Español", "Spanish", false),
        new("fr", "Français", "French", false),
        new("ar", "العربية", "Arabic", true),
        new("bn", "বাংলা", "Bengali", false),
        new("pt", "Português", "Portuguese", false),
        new("ru", "Русский", "Russian", false),
        new("ur", "اردو", "Urdu", true),
    ];

    /// <summary>Where user files live - a folder of '{code}.json' that override the embedded translations key by key. Null to disable.</summary>
    /// <remarks>Setting it reads English and the current language again, so their files apply too.</remarks>
    public string? OverrideDirectory
    {
        get => _overrideDirectory;
        set
        {
            _overrideDirectory = value;
            lock (_gate)
            {
                _catalogs.Clear();
            }
            var fallback = LoadCatalog(FallbackCode);
            var current = LoadCatalog(Current.Code);
            lock (_gate)
            {
                _fallback = fallback;
                _strings = current;
            }
        }
    }

    /// <inheritdoc />
    public LanguageInfo Current { get; private set; }

    /// <summary>True when the current language is written right to left (Arabic and Urdu here).</summary>
    public bool IsRightToLeft => Current.IsRightToLeft;

    /// <summary>Raised when a value the indexer returns would now be different - bindings subscribe to it so a language switch reaches them without each one asking.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after the current language changes. Subscribers refresh whatever text they build by hand.</summary>
    public event EventHandler? LanguageChanged;

    /// <inheritdoc />
    public string this[string key] => Get(key);

    /// <inheritdoc />
    public string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        IReadOnlyDictionary<string, string> current;
        IReadOnlyDictionary<string, string> fallback;
        // Both references are copied under the lock and the lookups run outside it, so a
        // concurrent Use cannot hold up readers.
        lock (_gate)
        {
            current = _strings;
            fallback = _fallback;
        }

        // A key the current language lacks is a key it has not translated *yet*, and the honest translation of that is English.
        if (current.TryGetValue(key, out var translated) && translated is { Length: > 0 })
        {
            return translated;
        }

        // And a key English lacks is a key nobody has written, which is the one case where the key itself is the most useful thing left to say.
        // A key whose text a catalog left null counts as not written.
        return fallback.GetValueOrDefault(key) ?? key;
    }

    /// <inheritdoc />
    public string Format(string key, params object?[] arguments)
    {
        var pattern = Get(key);

        try
        {
            // On a FormatException the unformatted pattern is returned, placeholders included, so
            // a mismatched translation still shows its text.
            return string.Format(CultureInfo.CurrentCulture, pattern, arguments);
        }
        catch (FormatException)
        {
            // A translation with the wrong number of placeholders is a content bug, and losing the count is better than losing the whole sentence to an exception thrown at somebody.
            return pattern;
        }
    }

    /// <inheritdoc />
    public void Use(string code)
    {
        var resolved = Resolve(code);
        // Switching to the language already in use raises no events, so bindings are not refreshed
        // for nothing.
        if (string.Equals(resolved, Current.Code, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The catalog is loaded outside the lock; file and resource reads are not done while
        // holding _gate.
        var catalog = LoadCatalog(resolved);
        lock (_gate)
        {
            _strings = catalog;
        }

        // Resolve only returns known codes, so the English fallback here is a guard rather than an
        // expected path.
        Current = Find(resolved) ?? Find(FallbackCode)!;

        // All three - the indexer changed value even though nothing changed identity, so a subscriber asking it again gets a different answer, which is what the announcement is for.
        PropertyChanged?.Invoke(this, new("Item[]"));
        PropertyChanged?.Invoke(this, new(nameof(Current)));
        PropertyChanged?.Invoke(this, new(nameof(IsRightToLeft)));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Map a requested code - possibly "auto", or a culture like "fr-CA" - onto
    /// one this build actually has.
    /// </summary>
    public string Resolve(string? code)
    {
        if (string.IsNullOrWhiteSpace(code) || string.Equals(code, AutomaticCode, StringComparison.OrdinalIgnoreCase))
        {
            // "auto", null or blank all mean the OS UI language; for example a fr-CA system yields
            // "fr", and an unlisted language yields "en".
            code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }

        return Find(code)?.Code ?? FallbackCode;
    }

    /// <summary>The entry for a code, or null when this build does not know it.</summary>
    public LanguageInfo? Find(string? code) =>
        code is null ? null : AvailableLanguages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>The fully merged catalog for a code.</summary>
    public IReadOnlyDictionary<string, string> GetCatalog(string code) => LoadCatalog(code);

    // --- internals -------------------------------------------------------------------------

    private IReadOnlyDictionary<string, string> LoadCatalog(string code)
    {
        lock (_gate)
        {
            // Two threads missing the cache at once may both build the catalog; the later write
            // wins and both results hold the same content.
            if (_catalogs.TryGetValue(code, out var cached))
            {
                return cached;
            }
        }

        var merged = ReadEmbedded(code);

        // User files win key by key, and a key an override does not have keeps its embedded text - so dropping in one corrected string is a complete instruction.
        foreach (var (key, text) in ReadOverride(code))
        {
            merged[key] = text;
        }

        lock (_gate)
        {
            // An empty result is cached too, so an unknown code is not searched for again on every
            // call.
            _catalogs[code] = merged;
        }

        return merged;
    }

    private static Dictionary<string, string> ReadEmbedded(string code)
    {
        try
        {
            using var stream = typeof(LocalizationService).Assembly
                .GetManifestResourceStream(ResourcePrefix + code + ".json");
            if (stream is null)
            {
                // A language with no embedded resource gets an empty catalog, so every key falls
                // back to English.
                return new(StringComparer.Ordinal);
            }

            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream, SerializerOptions)
                ?? new(StringComparer.Ordinal);
        }
        catch (Exception)
        {
            // A translation file that fails to parse must cost one language, not the whole interface - every string falls back to English and the build still starts.
            return new(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Missing directory, missing file and unreadable file all give an empty map, leaving the
    /// embedded text untouched.
    /// </summary>
    private Dictionary<string, string> ReadOverride(string code)
    {
        var directory = OverrideDirectory;
        if (string.IsNullOrWhiteSpace(directory))
        {
            return new(StringComparer.Ordinal);
        }

        try
        {
            var path = Path.Combine(directory, code + ".json");
            return !File.Exists(path)
                ? new(StringComparer.Ordinal)
                : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), SerializerOptions)
                    ?? new(StringComparer.Ordinal);
        }
        catch (Exception)
        {
            return new(StringComparer.Ordinal);
        }
    }
}
