namespace VirtualDeskManager.Core.Updates;

/// <summary>Addresses on the update server.</summary>
public static class UpdateKeys
{
    /// <summary>The address of a path relative to the server's base address.</summary>
    public static Uri UrlFor(string server, string path) => new(server.TrimEnd('/') + "/" + path.TrimStart('/'));
}
