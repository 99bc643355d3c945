namespace VirtualDeskManager.App.ViewModels;

/// <summary>A monitor the rule editor offers, by its number.</summary>
public sealed record MonitorChoice(int Number, string Display);
