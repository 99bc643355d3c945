using VirtualDeskManager.Core.Backup;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>Una opción del desplegable de carpeta: "ninguna" o una nube.</summary>
public sealed class CloudFolderOption
{
    private CloudFolderOption(CloudFolder? folder, string display)
    {
        Folder = folder;
        Display = display;
    }

    public CloudFolder? Folder { get; }

    public string Display { get; }

    /// <summary>La carpeta que hay que guardar: cadena vacía para "ninguna".</summary>
    public string Root => Folder?.Root ?? "";

    public static CloudFolderOption None()
        => new(null, Loc.Get("Settings.BackupNone"));

    public static CloudFolderOption For(CloudFolder folder)
    {
        // Any provider other than OneDrive is labelled Google Drive.
        string proveedor = folder.Provider == CloudProvider.OneDrive ? "OneDrive" : "Google Drive";
        return new(folder, $"{proveedor}  -  {folder.Root}");
    }
}
