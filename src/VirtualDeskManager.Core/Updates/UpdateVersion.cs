namespace VirtualDeskManager.Core.Updates;

/// <summary>
/// A release number such as "1.2.3", or a prerelease of it such as "1.2.3-beta.1", which sorts
/// below its release.
/// </summary>
public sealed record UpdateVersion(Version Number, string? Prerelease) : IComparable<UpdateVersion>
{
    /// <summary>The version the text names, or null when it names none.</summary>
    public static UpdateVersion? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var dash = text.IndexOf('-');
        var number = dash < 0 ? text : text[..dash];
        var prerelease = dash < 0 ? null : text[(dash + 1)..];
        return Version.TryParse(number, out var parsed) && prerelease is not ""
            ? new UpdateVersion(parsed, prerelease)
            : null;
    }

    public bool IsNewerThan(UpdateVersion other) => CompareTo(other) > 0;

    public int CompareTo(UpdateVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        var byNumber = Number.CompareTo(other.Number);
        if (byNumber != 0 || Prerelease == other.Prerelease)
        {
            return byNumber;
        }

        // A release is above every prerelease of its number.
        if (Prerelease is null || other.Prerelease is null)
        {
            return Prerelease is null ? 1 : -1;
        }

        // Prereleases compare part by part, numbers as numbers, so "beta.10" is above "beta.2".
        var mine = Prerelease.Split('.');
        var theirs = other.Prerelease.Split('.');
        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            var byPart = int.TryParse(mine[i], out var left) && int.TryParse(theirs[i], out var right)
                ? left.CompareTo(right)
                : string.CompareOrdinal(mine[i], theirs[i]);
            if (byPart != 0)
            {
                return byPart;
            }
        }

        return mine.Length.CompareTo(theirs.Length);
    }
}
