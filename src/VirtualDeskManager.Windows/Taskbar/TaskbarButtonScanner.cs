using System.Windows;
using System.Windows.Automation;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Windows.Taskbar;

/// <summary>Reads the application buttons on the taskbars through UI Automation.</summary>
/// <remarks>
/// <b>Which taskbar.</b> Both the primary taskbar (<c>Shell_TrayWnd</c>) and the taskbars on other
/// monitors (<c>Shell_SecondaryTrayWnd</c>) are scanned.
/// </remarks>
public sealed class TaskbarButtonScanner
{
    /// <summary>
    /// Windows shell's taskbar UI Automation button class.
    /// </summary>
    private const string ButtonClass = "Taskbar.TaskListButtonAutomationPeer";

    /// <summary>The automation id of a button driving an application: <c>Appid: &lt;AppUserModelID or executable path&gt;</c>.</summary>
    private const string Prefix = "Appid:";

    private readonly IAppLogger _logger;

    public TaskbarButtonScanner(IAppLogger? logger = null) => _logger = logger ?? NullAppLogger.Instance;

    /// <summary>Every identified button on the taskbars this machine's shell is presenting.</summary>
    /// <remarks>
    /// <para><b>A failure is an empty reading, not an exception.</b> The caller that wanted the last
    /// reading keeps it, which is the only safe answer to a taskbar that vanished under us.</para>
    /// </remarks>
    public IReadOnlyList<TaskbarButton> Scan()
    {
        try
        {
            var resultado = new List<TaskbarButton>();

            var hosts = new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" };
            foreach (var host in hosts)
            {
                // Secondary taskbars exist one per extra monitor, so several matching hosts may
                // come back.
                foreach (var element in Find(AutomationElement.RootElement, TreeScope.Children, AutomationElement.ClassNameProperty, host))
                    Collect(element, resultado);
            }
            return resultado;
        }
        catch (Exception e)
        {
            _logger.Warn("TaskbarScanFailed", e.Message);
            return [];
        }
    }

    /// <remarks>
    /// <para>Searches all descendants of the taskbar for buttons. Buttons without an application id
    /// or with an empty rectangle are skipped.</para>
    /// </remarks>
    private void Collect(AutomationElement bar, List<TaskbarButton> into)
    {
        foreach (var button in Find(bar, TreeScope.Descendants, AutomationElement.ClassNameProperty, ButtonClass))
        {
            AutomationElement.AutomationElementInformation current;
            string automationId;
            System.Windows.Rect rect;
            // Each property read through Current is a fresh cross-process call, so both reads sit
            // inside the guard.
            try { current = button.Current; automationId = current.AutomationId; rect = current.BoundingRectangle; }
            catch (ElementNotAvailableException) { continue; }      // the button went away mid-read

            var appId = AppIdOf(automationId);
            if (appId is null) continue;

            // Hidden or off-screen buttons report empty or zero-size rectangles and would give
            // useless bounds.
            if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0) continue;
            // The casts truncate fractions: X 10.7 becomes 10.
            into.Add(new TaskbarButton(appId, new WindowBounds(
                (int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height)));
        }
    }

    /// <summary>The application id a taskbar button's automation id carries.</summary>
    internal static string? AppIdOf(string? automationId)
    {
        if (string.IsNullOrWhiteSpace(automationId)) return null;

        // The prefix is searched for anywhere, so text before it is ignored. "xAppid: Foo " yields
        // "Foo".
        var at = automationId.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;

        var value = automationId[(at + Prefix.Length)..].Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// The direct property condition instead of a fetch of every last element and comparison with the hardcoded str.
    /// </summary>
    private static IEnumerable<AutomationElement> Find(
        AutomationElement root, TreeScope scope, AutomationProperty property, string value)
    {
        AutomationElementCollection found;
        // A host that vanishes during the search ends the sequence quietly instead of failing the
        // scan.
        try { found = root.FindAll(scope, new PropertyCondition(property, value)); }
        catch (ElementNotAvailableException) { yield break; }
        foreach (AutomationElement element in found) yield return element;
    }
}
