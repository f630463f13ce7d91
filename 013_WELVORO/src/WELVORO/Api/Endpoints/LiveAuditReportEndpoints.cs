/*
 * Registers one GET route that validates a strategy run id and an optional event limit. It then
 * loads that run's audit detail from LiveTradingService and returns the report
 * LiveAuditReportService computes from it, or a 400 or 404 ErrorResponse.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static class LiveAuditReportEndpoints
{
    public static IEndpointRouteBuilder MapLiveAuditReportEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/strategies/reports/audit/{strategyRunId}", (
            string strategyRunId,
            int? eventLimit,
            LiveTradingService service) =>
        {
            // EventLimit may be omitted, but when present it must lie in 1..20000; for example, 0
            // or 20001 gives 400.
            if (string.IsNullOrWhiteSpace(strategyRunId) ||
                (eventLimit.HasValue && (eventLimit.Value < 1 || eventLimit.Value > 20000)))
            {
                return Results.BadRequest(new ErrorResponse { ErrorCode = ErrorCodes.ValidationFailed, Error = "StrategyRunId is required and EventLimit must be between 1 and 20000." });
            }

            // A missing limit defaults to the maximum of 20000.
            var detail = service.GetAuditStrategyRunDetail(strategyRunId, eventLimit ?? 20000);
            // A null detail means no run was found for this id, which gives 404.
            if (detail is null)
            {
                return Results.NotFound(new ErrorResponse
                {
                    ErrorCode = ErrorCodes.ResourceNotFound,
                    Error = $"No DB-backed strategy run audit report was found for {strategyRunId}."
                });
            }

            return Results.Ok(LiveAuditReportService.Calculate(detail));
        })
        .WithName("GetLiveAuditReport")
        .WithTags("Reports")
        .WithSummary("Get deterministic deployment audit decisions and lineage checks for a strategy run")
        .Produces<LiveAuditReportResponse>(200)
        .Produces<ErrorResponse>(400)
        .Produces<ErrorResponse>(404);

        return app;
    }
}
