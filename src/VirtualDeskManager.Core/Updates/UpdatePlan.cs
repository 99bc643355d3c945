namespace VirtualDeskManager.Core.Updates;

/// <summary>What an update has to fetch.</summary>
public static class UpdatePlan
{
    /// <summary>The files whose local hash is missing or differs from the manifest's.</summary>
    public static IReadOnlyList<UpdateFile> FilesToDownload(UpdateManifest manifest, Func<string, string?> localHash) =>
        manifest.Files
            .Where(file => !string.Equals(localHash(file.Path), file.Sha256, StringComparison.OrdinalIgnoreCase))
            .ToList();
}
