namespace VirtualDeskManager.App.ViewModels;

/// <summary>
/// The updates card on Home: where the check stands, the version on offer, and the three
/// update settings, which nothing else writes.
/// </summary>
public sealed class UpdatesViewModel : ObservableObject
{
    private readonly UpdateService _updates;
    private readonly AppHost _host;

    public UpdatesViewModel(UpdateService updates, AppHost host)
    {
        _updates = updates;
        _host = host;

        CheckCommand = new RelayCommand(() => _ = _updates.CheckAsync(manual: true));
        InstallCommand = new RelayCommand(() => _ = _updates.InstallAsync());

        // Changed already arrives on the dispatcher.
        _updates.Changed += (_, _) =>
        {
            Raise(nameof(Status));
            Raise(nameof(AvailableVersion));
        };
    }

    public string Status => _updates.Status;

    /// <summary>The newer version found, or null when there is none.</summary>
    public string? AvailableVersion => _updates.Available?.Version;

    public RelayCommand CheckCommand { get; }

    public RelayCommand InstallCommand { get; }

    public bool CheckAutomatically
    {
        get => _host.Settings.Updates.CheckAutomatically;
        set => SetSetting(v => _host.Settings.Updates.CheckAutomatically = v, _host.Settings.Updates.CheckAutomatically, value);
    }

    public bool InstallAutomatically
    {
        get => _host.Settings.Updates.InstallAutomatically;
        set => SetSetting(v => _host.Settings.Updates.InstallAutomatically = v, _host.Settings.Updates.InstallAutomatically, value);
    }

    public bool Beta
    {
        get => _host.Settings.Updates.Beta;
        set => SetSetting(v => _host.Settings.Updates.Beta = v, _host.Settings.Updates.Beta, value);
    }

    private void SetSetting(Action<bool> assign, bool current, bool value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (current == value)
        {
            return;
        }

        assign(value);
        _host.Configuration.SaveSettings();
        Raise(propertyName);
    }
}
