namespace WELVORO.Api.Models;

/// <summary>The status names of a WelvoroOperationResponse.</summary>
public static class WelvoroOperationStatus
{
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string NotFound = "not_found";
}
