/*
 * Contract for checking a startup setting and asynchronously enabling or disabling it, behind
 * IsSupported.
 */
namespace VirtualDeskManager.Core.Abstractions;

public interface IStartupService
{
    bool IsSupported { get; }

    bool IsEnabled();

    Task EnableAsync();

    Task DisableAsync();
}
