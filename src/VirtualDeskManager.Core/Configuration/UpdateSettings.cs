namespace VirtualDeskManager.Core.Configuration;

/// <summary>
/// Options for checking for updates in the background.
/// </summary>
public sealed class UpdateSettings
{
    public bool CheckAutomatically { get; set; } = true;

    /// <summary>Install found updates without asking, every time one is found.</summary>
    public bool InstallAutomatically { get; set; }

    /// <summary>The version that was last installed this way, so the same one is never installed twice.</summary>
    public string InstalledAutomatically { get; set; } = "";

    /// <summary>Allow release candidates and release-candidate updates.</summary>
    public bool Beta { get; set; }

    /// <summary>The version server; empty uses the built-in one.</summary>
    public string Server { get; set; } = "";

    /// <summary>The most recent version the user was told about, so a known update is not announced again.</summary>
    public string LastAnnounced { get; set; } = "";
}
