/*
 * Contract with hooks that bracket a configuration change, one before it and one after it.
 */
using VirtualDeskManager.Core.Rules;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Configuration;

public interface IConfigurationHistory
{
    void BeforeChange();

    void AfterChange();
}
