/*
 * Lists the cloud storage services available in the backup area.
 */
using VirtualDeskManager.Core.Abstractions;
using VirtualDeskManager.Core.Configuration;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Models;

namespace VirtualDeskManager.Core.Backup;

public enum CloudProvider
{
    OneDrive,
    GoogleDrive
}
