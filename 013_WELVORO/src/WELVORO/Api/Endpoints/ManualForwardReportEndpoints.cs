/*
 * Maps four GET routes under /api/manual-forward/{sessionId}, each resolving
 * ManualForwardTestService from the request services and passing the request's cancellation token.
 * The three report routes share one path: fetch the report with GetReportAsync, answer 404 when it
 * is null, and otherwise render the same report as JSON, as plain text or as a CSV file. The
 * signals route pages through signal history separately and turns argument errors into 400
 * responses.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Mvc;
using System.Text;

namespace WELVORO.Api.Endpoints;

public static class ManualForwardReportEndpoints
{
    /// <summary>
    /// Extension on WebApplication, so it is called once at startup on the built app to register
    /// the routes.
    /// </summary>
    public static void MapManualForwardReportEndpoints(this WebApplication app)
    {
        app.MapGet("/api/manual-forward/{sessionId}/report",
                async (string sessionId, ManualForwardTestService svc, CancellationToken ct) =>
                {
                    // A null report means the session could not be found, so the route returns 404
                    // with an ErrorResponse body.
                    var report = await svc.GetReportAsync(sessionId, ct);
                    return report is null
                        ? Results.NotFound(new ErrorResponse { Error = "Session not found" })
                        : Results.Ok(report);
                })
           .WithName("GetManualForwardReport")
           .WithTags("ManualForward")
           .WithSummary("Hent backtest-rapport (summary + trades + equity-kurve) for en ferdig manuell TortoiseChannel forward-test")
           .Produces<ManualForwardReportResponse>(200)
           .Produces<ErrorResponse>(404);

        app.MapGet("/api/manual-forward/{sessionId}/report.txt",
                async (string sessionId, ManualForwardTestService svc, CancellationToken ct) =>
                {
                    var report = await svc.GetReportAsync(sessionId, ct);
                    if (report is null) return Results.NotFound(new ErrorResponse { Error = "Session not found" });
                    // Only the report's prebuilt SummaryText is sent; the trades and equity data
                    // in the JSON report are not included.
                    return Results.Text(report.SummaryText);
                })
           .WithName("GetManualForwardReportText")
           .WithTags("ManualForward")
           .WithSummary("Hent backtest-rapporten som ren tekst (.txt)")
           .Produces<string>(200, "text/plain")
           .Produces<ErrorResponse>(404);

        app.MapGet("/api/manual-forward/{sessionId}/report.csv",
                async (string sessionId, bool? trades, ManualForwardTestService svc, CancellationToken ct) =>
                {
                    var report = await svc.GetReportAsync(sessionId, ct);
                    if (report is null) return Results.NotFound(new ErrorResponse { Error = "Session not found" });
                    // The CSV is served whenever signal history is complete, whatever trades says,
                    // even ?trades=false. When history is incomplete, only an explicit
                    // ?trades=true allows it. The file content is always TradesCsv encoded as
                    // UTF-8 bytes.
                    if (report.SignalHistoryComplete || trades == true)
                        return Results.File(Encoding.UTF8.GetBytes(ManualForwardReportBuilder.TradesCsv(report)),
                            "text/csv", "manual-forward-trades.csv");
                    // This branch is reached only when history is incomplete and trades is absent
                    // or false, giving 409.
                    return Results.Conflict(new ErrorResponse
                    {
                        Error = "Signal history is unavailable, so a signal CSV cannot be built. Request trade CSV with ?trades=true."
                    });
                })
           .WithName("GetManualForwardReportCsv")
           .WithTags("ManualForward")
           .WithSummary("Hent signal-CSV (default) eller trade-CSV (?trades=true) for sesjonen")
           .Produces<string>(200, "text/csv")
           .Produces<ErrorResponse>(404)
           .Produces<ErrorResponse>(409);

        app.MapGet("/api/manual-forward/{sessionId}/signals",
                async (string sessionId, long? sinceId, int? limit, ManualForwardTestService svc, CancellationToken ct) =>
                {
                    try
                    {
                        // Missing query values default to a cursor of 0 and a page size of 500, so
                        // a bare request asks for up to 500 signals from the start.
                        var response = await svc.GetSignalHistoryAsync(
                            sessionId, sinceId ?? 0, limit ?? 500, ct);
                        return response is null
                            ? Results.NotFound(new ErrorResponse { Error = "Session not found" })
                            : Results.Ok(response);
                    }
                    catch (ArgumentException ex)
                    {
                        // Any ArgumentException from the service becomes a 400, and its message is
                        // passed to the client unchanged.
                        return Results.BadRequest(new ErrorResponse { Error = ex.Message });
                    }
                })
           .WithName("GetManualForwardSignals")
           .WithTags("ManualForward")
           .WithSummary("Hent hele signalhistorikken for en ferdig session (cursor-paginert)")
           .Produces<ManualForwardSignalsResponse>(200)
           .Produces<ErrorResponse>(400)
           .Produces<ErrorResponse>(404);
    }
}
