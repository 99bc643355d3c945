namespace VirtualDeskManager.Core.Models;

/// <summary>Outcome of an operation, with enough detail to explain a failure to the user.</summary>
/// <param name="Status">The outcome.</param>
/// <param name="Error">Human-readable detail about a failure; null when successful.</param>
public sealed record OperationResult(OperationStatus Status, string? Error = null)
{
    /// <summary>True when the operation succeeded.</summary>
    public bool IsSuccess => Status == OperationStatus.Success;

    /// <summary>A successful result.</summary>
    public static OperationResult Ok() => new(OperationStatus.Success);

    /// <summary>A failed result with an optional explanation.</summary>
    public static OperationResult Fail(string? error = null) => new(OperationStatus.Failed, error);

    /// <summary>The capability is not available in the active backend.</summary>
    public static OperationResult NotSupported(string? error = null) =>
        new(OperationStatus.Unsupported, error ?? "Not supported by the active backend.");

    /// <summary>Windows refused the operation (elevated or protected window).</summary>
    public static OperationResult Denied(string? error = null) =>
        new(OperationStatus.AccessDenied, error ?? "Access denied by Windows (elevated or protected window).");

    /// <summary>The window handle is no longer valid.</summary>
    public static OperationResult InvalidWindow(string? error = null) =>
        new(OperationStatus.InvalidWindow, error ?? "The window handle is not valid any more.");

    /// <summary>A hotkey binding conflicts with another application.</summary>
    public static OperationResult Conflicted(string? error = null) => new(OperationStatus.Conflict, error);

    /// <summary>Short description for diagnostics.</summary>
    public override string ToString() => Error is null ? Status.ToString() : $"{Status}: {Error}";
}
