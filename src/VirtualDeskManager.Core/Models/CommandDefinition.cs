/*
 * Holds one command's type plus a bag of string parameters. The typed accessors all read through
 * GetString and then try to parse the text. A missing key and unparseable text both return false
 * with the type's default value.
 */
using System.Text.Json.Serialization;

namespace VirtualDeskManager.Core.Models;

/// <summary>
/// A single command inside a sequence. <see cref="Parameters"/> is a free-form bag so the
/// executor can be extended without changing the model. Parameter keys are looked up
/// case-insensitively.
/// </summary>
public sealed class CommandDefinition
{
    public CommandType Type { get; set; }

    public Dictionary<string, string> Parameters { get; set; } = new();

    public CommandDefinition() { }

    public CommandDefinition(CommandType type) => Type = type;

    // --- typed accessors -------------------------------------------------

    public string? GetString(string key)
    {
        // This is a linear scan, not a dictionary lookup, so it stays case-insensitive whatever
        // comparer Parameters has. If two keys differ only in case, the first one enumerated wins.
        foreach (var pair in Parameters)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }
        return null;
    }

    public bool TryGetInt(string key, out int value)
    {
        value = 0;
        var raw = GetString(key);
        // This parses with invariant culture and integer style, so "-5" succeeds. "1,000" fails,
        // leaving value at 0.
        return raw != null && int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    public bool TryGetBool(string key, out bool value)
    {
        value = false;
        var raw = GetString(key);
        // "True" and "false" parse in any letter case, but "1" and "yes" fail.
        return raw != null && bool.TryParse(raw, out value);
    }

    public bool TryGetGuid(string key, out Guid value)
    {
        value = Guid.Empty;
        var raw = GetString(key);
        return raw != null && Guid.TryParse(raw, out value);
    }

    public override string ToString()
    {
        if (Parameters.Count == 0)
        {
            return Type.ToString();
        }

        var args = string.Join(", ", Parameters.Select(p => $"{p.Key}={p.Value}"));
        return $"{Type}({args})";
    }
}
