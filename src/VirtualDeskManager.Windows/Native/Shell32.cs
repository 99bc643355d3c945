using System.Runtime.InteropServices;

namespace VirtualDeskManager.Windows.Native;

/// <summary>
/// A thin slice of Shell32: reading the property store of a window or of a
/// parsing name, and resolving known folder paths.
/// </summary>
public static class Shell32
{
    /// <summary>
    /// IID of <see cref="IPropertyStore"/>.
    /// </summary>
    public static readonly Guid IID_IPropertyStore =
        new("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");

    /// <summary>
    /// Laid out as PROPERTYKEY: a GUID then a DWORD, 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PropertyKey
    {
        public Guid FormatId;
        public uint PropertyId;

        public PropertyKey(Guid formatId, uint propertyId)
        {
            FormatId = formatId;
            PropertyId = propertyId;
        }
    }

    /// <summary>
    /// PKEY_AppUserModel_ID: the application user model identifier.
    /// </summary>
    public static readonly PropertyKey PKEY_AppUserModel_ID =
        new(new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), 5);

    /// <remarks>
    /// Where a shortcut points.
    /// </remarks>
    public static readonly PropertyKey PKEY_Link_TargetParsingPath =
        new(new Guid("B9B4B3FC-2B51-4A42-B5D8-324146AFCF25"), 2);

    /// <remarks>
    /// FOLDERID_Downloads.
    /// </remarks>
    public static readonly Guid FolderDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHGetPropertyStoreFromParsingName(
        string path,
        nint bindContext,
        uint flags,
        ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);

    [DllImport("shell32.dll")]
    public static extern int SHGetPropertyStoreForWindow(
        nint hwnd,
        ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);

    /// <summary>
    /// LPStruct passes the Guid as a pointer, the REFKNOWNFOLDERID the function takes.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid folder, uint flags, nint token, out nint path);

    /// <summary>
    /// The path of a known folder, or <see langword="null"/> when it cannot be resolved.
    /// </summary>
    public static string? KnownFolderPath(Guid folder)
    {
        // Flags 0 and token 0 ask for the current user's folder with default behaviour.
        if (SHGetKnownFolderPath(folder, 0, 0, out var p) != 0) return null;
        // The path is copied into a managed string before the shell's buffer is freed; finally
        // frees it even if the copy throws.
        try { return Marshal.PtrToStringUni(p); } finally { Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>
    /// A PROPVARIANT that can be passed to <see cref="IPropertyStore.GetValue"/>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class PropVariant : IDisposable
    {
        // PROPVARIANT's layout: the type tag, three reserved words, then the value.
        private ushort _type;
        /// <summary>
        /// The three reserved words put the value at offset 8, as in PROPVARIANT.
        /// </summary>
        private readonly ushort _reserved1, _reserved2, _reserved3;
        private nint _pointer;
        /// <summary>
        /// Brings the size to PROPVARIANT's: 8 + 8 + 4 padded to 24 bytes on 64-bit, 8 + 4 + 4 = 16
        /// on 32-bit.
        /// </summary>
        private readonly int _padding;

        // VT_LPWSTR.
        private const ushort StringType = 31;

        [DllImport("ole32.dll")]
        private static extern int PropVariantClear([In, Out] PropVariant value);

        public string? AsString()
        {
            // Only VT_LPWSTR values are read; any other type gives null.
            if (_type != StringType || _pointer == 0) return null;
            return Marshal.PtrToStringUni(_pointer);
        }

        /// <summary>
        /// Clears the value, freeing whatever it owns.
        /// </summary>
        public void Dispose()
        {
            // Type 0 is VT_EMPTY and owns nothing, so disposing twice clears only once.
            if (_type != 0)
            {
                PropVariantClear(this);
                _type = 0;
                _pointer = 0;
            }
            GC.SuppressFinalize(this);
        }

        ~PropVariant()
        {
            Dispose();
        }
    }

    /// <summary>
    /// Methods must stay in IPropertyStore's vtable order; COM calls them by slot, not by name.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99")]
    public interface IPropertyStore
    {
        int GetCount(out uint count);
        int GetAt(uint index, out PropertyKey key);
        int GetValue(
            ref PropertyKey key,
            [In, Out] PropVariant value);
        int SetValue(
            ref PropertyKey key,
            PropVariant value);
        int Commit();
    }
}
