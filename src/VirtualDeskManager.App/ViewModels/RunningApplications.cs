using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.App.ViewModels;

/// <summary>The applications with a window open now, one window each, for the rule editor to offer.</summary>
public static class RunningApplications
{
    public static IReadOnlyList<WindowInfo> Collect(IWindowManager windows, uint ownProcessId)
    {
        // This app's own windows and the core shell windows are left out, as the VDESK does.
        return windows.GetTopLevelWindows()
            .Where(window => window.ProcessId != ownProcessId
                && window.ProcessName.Length > 0
                && !string.Equals(window.ClassName, "Windows.UI.Core.CoreWindow", StringComparison.Ordinal))
            .DistinctBy(window => window.ProcessName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(window => window.ProcessName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
