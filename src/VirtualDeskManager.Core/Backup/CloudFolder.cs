namespace VirtualDeskManager.Core.Backup;

/// <summary>A cloud provider and the root folder it synchronises.</summary>
public sealed record CloudFolder(CloudProvider Provider, string Root)
{
    /// <summary>The directory the shared file goes in.</summary>
    public string Directory => System.IO.Path.Combine(Root, "VirtualDeskManager");

    /// <summary>
    /// Always a fixed file name inside the fixed subfolder, so every machine synchronising the same
    /// root reads and writes the same file.
    /// </summary>
    public string File => System.IO.Path.Combine(Directory, "VirtualDeskManager.vdesk");
}
