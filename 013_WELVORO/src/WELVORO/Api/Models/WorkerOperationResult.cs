namespace WELVORO.Api.Models;

/// <summary>
/// The outcome of an operation on a remote worker: success or failure, with its message; a
/// conflict is a failure caused by a name clash.
/// </summary>
public sealed record WorkerOperationResult
{
    public bool IsSuccess { get; init; }
    public bool IsConflict { get; init; }
    public string Message { get; init; } = "";

    public static WorkerOperationResult Success(string message) => new() { IsSuccess = true, Message = message };

    public static WorkerOperationResult Failure(string message) => new() { Message = message };

    public static WorkerOperationResult Conflict(string message) => new() { IsConflict = true, Message = message };
}
