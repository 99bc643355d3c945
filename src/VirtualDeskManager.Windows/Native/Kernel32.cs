using System.Runtime.InteropServices;
using System.Text;

namespace VirtualDeskManager.Windows.Native;

/// <summary>
/// P/Invoke declarations for kernel32.dll, and the one ntdll.dll call that reads a process's parent.
/// </summary>
public static class Kernel32
{
    /// <summary>
    /// <see langword="null"/> gives the handle of the executable that started the process.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? moduleName);

    /// <summary>
    /// Returns a zero handle when the process is gone or access is denied; a handle that is not
    /// zero must be passed to <see cref="CloseHandle"/>.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Returns a Win32 error code, 0 on success; the length is in characters, the terminating null
    /// included.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetApplicationUserModelId(nint process, ref uint length, StringBuilder applicationUserModelId);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder exeName, ref uint size);

    /// <summary>
    /// The full path of the process's executable, or an empty string when it cannot be read.
    /// </summary>
    public static string GetProcessImagePath(uint processId)
    {
        var process = OpenProcess(NativeConstants.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == 0) return "";
        try
        {
            // 1024 characters covers long paths; flags 0 asks for the Win32 path form.
            uint size = 1024;
            var builder = new StringBuilder((int)size);
            return QueryFullProcessImageName(process, 0, builder, ref size) ? builder.ToString() : "";
        }
        finally { CloseHandle(process); }
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint process, int informationClass, out PROCESS_BASIC_INFORMATION information, int length, out int returnLength);

    /// <summary>
    /// The id of the process that started the given one, or null when it cannot be read.
    /// </summary>
    public static uint? GetParentProcessId(uint processId)
    {
        var process = OpenProcess(NativeConstants.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == 0) return null;
        try
        {
            // Class 0 is ProcessBasicInformation; a status of 0 is success.
            return NtQueryInformationProcess(process, 0, out var information, Marshal.SizeOf<PROCESS_BASIC_INFORMATION>(), out _) == 0
                ? (uint)information.InheritedFromUniqueProcessId
                : null;
        }
        finally { CloseHandle(process); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_BASIC_INFORMATION
    {
        public nint ExitStatus;
        public nint PebBaseAddress;
        public nint AffinityMask;
        public nint BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }
}
