namespace VirtualDeskManager.App.ViewModels;

/// <summary>Something on Home that needs a look, with the settings section that fixes it.</summary>
public sealed record AttentionRow(string Text, string Section);
