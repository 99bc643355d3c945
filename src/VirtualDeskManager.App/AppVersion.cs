using System.Reflection;
using System.Runtime.Versioning;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Diagnostics;

namespace VirtualDeskManager.App;

/// <summary>
/// The application version, read once from the assembly rather than written out in two
/// places.
/// </summary>
/// <remarks>
/// <para>The product name the user sees is given explicitly because it contains
/// spaces.</para>
///
/// <para><c>InformationalVersion</c> is preferred over <c>AssemblyVersion</c>; the
/// assembly version is the fallback, shortened to three components.</para>
/// </remarks>
internal static class AppVersion
{
    public const string ProductName = "Virtual Desk Manager";

    public static string Display { get; } = Read();

    private static string Read()
    {
        var assembly = typeof(AppVersion).Assembly;

        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                    ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            // .NET appends a source-revision hash, "1.0.0-alpha.1+" plus the commit. That
            // is real but it is not part of a version anyone quotes.
            var plus = informational.IndexOf('+');
            // For example, "1.2.0+abc123" becomes "1.2.0"; a value with no '+' is returned
            // unchanged.
            return plus >= 0 ? informational[..plus] : informational;
        }

        var version = assembly.GetName().Version;
        return version is null ? "0.0.0" : version.ToString(3);
    }
}
