using WELVORO.Api.Models;
using WELVORO.Api.Services;

public partial class Program
{
    /// <summary>A refused artifact read: 409 with the catalog's reason and its ownership-conflict code.</summary>
    internal static IResult ToArtifactAccessResult(string? error) =>
        Results.Conflict(new ErrorResponse { Error = error ?? string.Empty, ErrorCode = JobHistoryCatalogService.OwnershipConflictErrorCode });
}
