/*
 * Maps a coverage preview route that sends the plan request to MassiveArchiveCoordinator.PlanAsync
 * and returns the plan as 200. ExecuteAsync wraps the call so that exceptions accepted by
 * IsExpectedFailure become the result built by Failure.
 */
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class MassiveMarketArchiveEndpoints
{
    public static IEndpointRouteBuilder MapMassiveMarketArchiveEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/api/market-archive/massive/coverage:preview",
                async (MassiveArchivePlanRequest request, MassiveArchiveCoordinator coordinator, CancellationToken cancellationToken) =>
                    await ExecuteAsync(async () => Results.Ok(await coordinator.PlanAsync(request, cancellationToken).ConfigureAwait(false))))
            .WithName("PreviewMassiveArchiveCoverage");

        return endpoints;
    }

    private static async Task<IResult> ExecuteAsync(Func<Task<IResult>> action)
    {
        try
        {
            // Exceptions that IsExpectedFailure rejects are not caught here and propagate out of
            // the endpoint unchanged.
            return await action().ConfigureAwait(false);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return Failure(exception);
        }
    }
}
