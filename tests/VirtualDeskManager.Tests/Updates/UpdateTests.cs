/*
 * Covers update support: version precedence, manifest parsing from raw bytes, ECDSA P-256
 * signature checks over those same bytes, and the choice of files to download. One Manifest
 * constant feeds parsing, signing and planning, so the signature test depends on its exact bytes.
 * Broken manifests are expected to fail only with JsonException or InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VirtualDeskManager.Core.Updates;
using Xunit;

namespace VirtualDeskManager.Tests.Updates;

/// <summary>Versions, manifests, signatures, download plans and the automatic update policy.</summary>
public sealed class UpdateTests
{
    /// <summary>
    /// The setup entry is kept apart from files. The three files are 10, 20 and 30 bytes, and the
    /// planning test sums those sizes.
    /// </summary>
    private const string Manifest = """
        {
          "version": "1.3.0-beta.2",
          "setup": { "path": "setup/VirtualDeskManagerSetup.exe", "size": 100, "sha256": "AA" },
          "files": [
            { "path": "VirtualDeskManager.exe", "size": 10, "sha256": "0A1B" },
            { "path": "lib/Core.dll", "size": 20, "sha256": "2C3D" },
            { "path": "lib/Windows.dll", "size": 30, "sha256": "4E5F" }
          ]
        }
        """;

    /// <summary>
    /// The pairs follow semantic-versioning precedence. A prerelease ranks below its release,
    /// numeric identifiers compare as numbers (beta.2 &lt; beta.10), alpha ranks below beta, and
    /// bare beta ranks below beta.1.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", "1.2.4")]
    [InlineData("1.2.3-beta.1", "1.2.3")]
    [InlineData("1.2.3-beta.2", "1.2.3-beta.10")]
    [InlineData("1.2.3-alpha", "1.2.3-beta")]
    [InlineData("1.2.3-beta", "1.2.3-beta.1")]
    public void A_later_version_is_newer_and_sorts_first(string older, string newer)
    {
        var low = UpdateVersion.Parse(older)!;
        var high = UpdateVersion.Parse(newer)!;

        Assert.True(high.IsNewerThan(low));
        Assert.False(low.IsNewerThan(high));
        // IsNewerThan is strict, so an equal version parsed separately is not newer.
        Assert.False(high.IsNewerThan(UpdateVersion.Parse(newer)!));
        // As UpdateService picks the best of the channels' manifests.
        Assert.Equal(newer, new[] { older, newer, older }.OrderByDescending(UpdateVersion.Parse).First());
    }

    [Theory]
    [InlineData("")]
    [InlineData("beta")]
    [InlineData("1.2.3-")]
    public void Text_that_names_no_version_parses_to_null(string text)
    {
        // Text that is empty, has no numbers, or ends in a hyphen with nothing after it yields
        // null rather than an exception.
        Assert.Null(UpdateVersion.Parse(text));
    }

    [Fact]
    public void A_manifest_parses_with_its_setup_and_files()
    {
        // Parse takes bytes, not a string, matching the bytes that the signature covers.
        var manifest = UpdateManifest.Parse(Encoding.UTF8.GetBytes(Manifest));

        Assert.Equal("1.3.0-beta.2", manifest.Version);
        Assert.Equal("setup/VirtualDeskManagerSetup.exe", manifest.Setup.Path);
        Assert.Equal(new UpdateFile("lib/Core.dll", 20, "2C3D"), manifest.Files[1]);
        Assert.Equal(3, manifest.Files.Count);
    }

    /// <summary>
    /// The cases are: not JSON, a JSON null, no version, no setup, null files, and a file entry
    /// that lacks size and sha256.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("{ \"setup\": { \"path\": \"s.exe\", \"sha256\": \"AA\" }, \"files\": [] }")]
    [InlineData("{ \"version\": \"1.0.0\", \"files\": [] }")]
    [InlineData("{ \"version\": \"1.0.0\", \"setup\": { \"path\": \"s.exe\", \"sha256\": \"AA\" }, \"files\": null }")]
    [InlineData("{ \"version\": \"1.0.0\", \"setup\": { \"path\": \"s.exe\", \"sha256\": \"AA\" }, \"files\": [ { \"path\": \"a.dll\" } ] }")]
    public void A_broken_manifest_throws_what_UpdateService_catches(string json)
    {
        var error = Record.Exception(() => UpdateManifest.Parse(Encoding.UTF8.GetBytes(json)));

        // The exception's type name is the failure message, so an unexpected type is named in the
        // output. If nothing is thrown, error is null and the assertion fails.
        Assert.True(error is JsonException or InvalidDataException, error?.GetType().Name);
    }

    [Fact]
    public void Only_the_signature_of_these_bytes_by_this_key_is_accepted()
    {
        // A second, unrelated key produces a validly formed signature that must still be rejected.
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());
        var data = Encoding.UTF8.GetBytes(Manifest);
        var signature = Convert.ToBase64String(signer.SignData(data, HashAlgorithmName.SHA256));

        // A trailing newline after the base64 signature is tolerated.
        Assert.True(UpdateSignature.Verify(data, signature + "\n", publicKey));

        var tampered = (byte[])data.Clone();
        // Flipping one bit of one byte is enough to make verification fail.
        tampered[10] ^= 1;
        Assert.False(UpdateSignature.Verify(tampered, signature, publicKey));
        Assert.False(UpdateSignature.Verify(data, Convert.ToBase64String(stranger.SignData(data, HashAlgorithmName.SHA256)), publicKey));
        // Every bad input here yields false rather than an exception: unreadable base64, an
        // all-zero signature, text that is not a key, and all-zero key bytes.
        Assert.False(UpdateSignature.Verify(data, "not base64!", publicKey));
        Assert.False(UpdateSignature.Verify(data, Convert.ToBase64String(new byte[64]), publicKey));
        Assert.False(UpdateSignature.Verify(data, signature, "not a key"));
        Assert.False(UpdateSignature.Verify(data, signature, Convert.ToBase64String(new byte[91])));
    }

    [Fact]
    public void Only_files_missing_or_different_here_are_downloaded()
    {
        var manifest = UpdateManifest.Parse(Encoding.UTF8.GetBytes(Manifest));
        var local = new Dictionary<string, string?>
        {
            ["VirtualDeskManager.exe"] = "0a1b",   // the same, in other case
            ["lib/Core.dll"] = "",                  // another size
            ["lib/Windows.dll"] = null,             // absent
        };

        // The lookup receives manifest paths and returns the local hash, or null when the file is
        // absent. The exe is skipped because its hash matches when case is ignored.
        var plan = UpdatePlan.FilesToDownload(manifest, path => local[path]);

        Assert.Equal(["lib/Core.dll", "lib/Windows.dll"], plan.Select(f => f.Path));
        // Only the downloaded files count: 20+30=50. The setup's 100 bytes are not part of the
        // plan.
        Assert.Equal(50, plan.Sum(f => f.Size));
    }
}
