/*
 * Contract for loading and reloading settings, hotkeys and rules, exposing configuration issues,
 * and saving settings, rules and hotkeys separately. Subscribers watch the Reloaded event to learn
 * of a reload.
 */
using System.Text.Json;
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Commands;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Core.Rules;

namespace VirtualDeskManager.Core.Configuration;

public interface IConfigurationService
{
    ConfigurationPaths Paths { get; }

    AppSettings Settings { get; }

    IReadOnlyList<HotkeyDefinition> Hotkeys { get; }

    IReadOnlyList<WindowRule> Rules { get; }

    IReadOnlyList<ConfigurationIssue> Issues { get; }

    event EventHandler? Reloaded;

    void Load();

    void Reload();

    void SaveSettings();

    void SaveRules(IEnumerable<WindowRule> rules);

    void SaveHotkeys(IEnumerable<HotkeyDefinition> hotkeys);
}
