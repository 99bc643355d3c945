/*
 * Outcome codes for an operation: success, or the reason it did not succeed.
 */
namespace VirtualDeskManager.Core.Models;

public enum OperationStatus
{
    Success,
    Failed,
    Unsupported,
    AccessDenied,
    InvalidWindow,
    Conflict
}
