using System.Text.Json;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.Core.Updates;

/// <summary>One file of a release, addressed on the server by its hash.</summary>
/// <param name="Path">Relative to the application folder, with '/' separators.</param>
/// <param name="Size">In bytes.</param>
/// <param name="Sha256">The SHA-256 of its contents, in hex.</param>
public sealed record UpdateFile(string Path, long Size, string Sha256);

/// <summary>What the server offers on one channel: a version, its installer and every file of it.</summary>
public sealed class UpdateManifest
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public string Version { get; set; } = "";

    public UpdateFile Setup { get; set; } = null!;

    public List<UpdateFile> Files { get; set; } = [];

    /// <summary>The manifest of a channel ("stable" or "beta") on the server.</summary>
    public static string FileName(string channel) => "manifest-" + channel + ".json";

    /// <summary>The detached signature of that manifest.</summary>
    public static string SignatureName(string channel) => FileName(channel) + ".sig";

    /// <summary>Where the server keeps a file with this hash.</summary>
    public static string BlobPath(string sha256) => "blobs/" + sha256;

    /// <summary>Reads a manifest; throws JsonException or InvalidDataException when it is not a whole one.</summary>
    public static UpdateManifest Parse(byte[] json)
    {
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, SerializerOptions);
        if (manifest is null || string.IsNullOrEmpty(manifest.Version) || !IsWhole(manifest.Setup) ||
            manifest.Files is null || !manifest.Files.All(IsWhole))
        {
            throw new InvalidDataException(Loc.Get("Update.BadManifest"));
        }
        return manifest;
    }

    private static bool IsWhole(UpdateFile? file) =>
        file is not null && !string.IsNullOrEmpty(file.Path) && !string.IsNullOrEmpty(file.Sha256);
}
