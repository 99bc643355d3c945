namespace VirtualDeskManager.App.ViewModels;

/// <summary>One virtual desktop as an editable row: its name can be changed in place.</summary>
public sealed class DesktopRow
{
    public DesktopRow(Guid id, int number, string? name)
    {
        Id = id;
        Number = number;
        Name = name ?? string.Empty;
        OriginalName = Name;
    }

    public Guid Id { get; }

    public int Number { get; }

    public string Name { get; set; }

    /// <summary>The name when the row was built, so an edit can be told from no change.</summary>
    public string OriginalName { get; }

    public bool IsCurrent { get; init; }
}
