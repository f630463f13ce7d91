/*
 * Serves captured console output for an algorithm job through two GET routes. Both routes page
 * WebSocketHandler.AlgorithmOutput through Read with the same filter arguments. The first returns
 * the page object as JSON. The second applies a tighter range check and copies the page's
 * generation id, next cursor, has-more and truncation flags into response headers. It then returns
 * only the entries, flattened to plain text by AlgorithmOutputStore.ToLog. SelectedLevels turns
 * the comma-separated levels query into the list that Read takes.
 */
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.RestApiCatalogue;

namespace WELVORO.Api.Endpoints;

public static class AlgorithmOutputEndpoints
{
    public static void MapAlgorithmOutputEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/algorithms/{jobId}/output", (
            string jobId,
            string? level,
            string? levels,
            string? source,
            string? query,
            long? afterSequence,
            int? take,
            WebSocketHandler ws) =>
        {
            // Only an explicit take below 1 is rejected here. A null take falls through to the
            // 5000 default, and no upper bound or afterSequence check is applied, unlike the text
            // route below.
            if (take is < 1)
            {
                return Results.BadRequest(new ErrorResponse { Error = "take must be at least 1." });
            }

            // A missing afterSequence becomes 0 and a missing take becomes 5000 before Read is
            // called. The single level value and the parsed levels list are passed as separate
            // arguments.
            var output = ws.AlgorithmOutput.Read(
                jobId,
                level,
                afterSequence ?? 0,
                take ?? 5000,
                source,
                query,
                SelectedLevels(levels));

            return Results.Ok(output);
        })
        .WithName("GetAlgorithmOutputPage")
        .WithSummary("Get a page of server-held algorithm/runtime stdout and stderr as JSON")
        .WithTags("Algorithms")
        .WithDescription(
            "Returns a page of the native host console stream captured for an autonomous algorithm job as structured JSON." +
            "\n\n**Path parameter:** `jobId` is the algorithm job id returned by the algorithms API." +
            "\n\n**Query parameters:** `level`, `levels`, `source`, `query`, `afterSequence`, and `take` filter and page the stream.")
        .Produces<AlgorithmOutputResponse>(StatusCodes.Status200OK)
        .Produces<ErrorResponse>(StatusCodes.Status400BadRequest);

        app.MapGet("/api/output/algorithm/{jobId}", (
            HttpContext context,
            string jobId,
            string? level,
            string? levels,
            string? source,
            string? query,
            long? afterSequence,
            int? take,
            WebSocketHandler ws) =>
        {
            // A null value passes both checks because these `is` patterns never match null.
            // Examples: take=6000 gives 400, take=0 gives 400, afterSequence=-1 gives 400, and
            // take omitted becomes 5000 below.
            if (afterSequence is < 0 || take is < 1 or > 5000)
            {
                return Results.BadRequest(new ErrorResponse { Error = "take must be at least 1." });
            }

            var output = ws.AlgorithmOutput.Read(
                jobId,
                level,
                afterSequence ?? 0,
                take ?? 5000,
                source,
                query,
                SelectedLevels(levels));

            // The paging state goes into headers because the plain-text body carries only log
            // lines. A client resumes by sending Next-After-Sequence back as afterSequence.
            context.Response.Headers["X-WELVORO-Output-Generation-Id"] = output.GenerationId;
            // The invariant culture keeps the cursor free of locale-specific digits or group
            // separators, so clients can parse it back into a long.
            context.Response.Headers["X-WELVORO-Output-Next-After-Sequence"] =
                output.NextAfterSequence.ToString(CultureInfo.InvariantCulture);
            // The flags are written as lowercase literals because bool.ToString() would produce
            // "True" or "False".
            context.Response.Headers["X-WELVORO-Output-Has-More"] = output.HasMore ? "true" : "false";
            context.Response.Headers["X-WELVORO-Output-History-Truncated"] = output.HistoryTruncated ? "true" : "false";

            // ToLog receives only the entries. The generation, cursor and truncation information
            // is available to the client solely through the headers set above.
            return Results.Text(
                AlgorithmOutputStore.ToLog(output.Entries),
                "text/plain; charset=utf-8");
        })
        .WithName("GetAlgorithmOutput")
        .WithSummary("Get server-held algorithm/runtime stdout and stderr for a job")
        .WithTags("Algorithms")
        .WithDescription(
            "Returns the native host console stream captured for an autonomous algorithm job. " +
            "The same stream is pushed over realtime WebSocket frames in real time before it enters the host log ring buffer." +
            "\n\n**Realtime WebSocket:** `GET /ws/output/algorithm/{jobId}`" +
            "\n\n**Realtime deliveries:** server-held history first, then `output/appended` JSON-RPC notification batches while running" +
            "\n\n**Shared path parameter:** `jobId` is the algorithm job id returned by the algorithms API." +
            "\n\n**Shared query parameters:** `level` filters to `info`, `warn`, or `error`; `source` filters the host source classifier; `query` uses OpenSearch-style field expressions (`level:Information AND source:ctrader`); `afterSequence` resumes after a monotonic cursor; `take` caps the page size." +
            "\n\n**Shared headers:** optional `X-WELVORO-Levels` applies the same comma-separated level filter; optional `X-WELVORO-Output-Halted-At-Utc` sends the audit-green capture stop time as an ISO-8601/RFC 3339 timestamp; optional `X-WELVORO-Output-Halt-Reason` records why capture stopped." +
            "\n\n**Response headers:** `X-WELVORO-Output-Generation-Id`, `X-WELVORO-Output-Next-After-Sequence`, `X-WELVORO-Output-Has-More`, and `X-WELVORO-Output-History-Truncated` describe stream state and reconnect cursors.")
        .Produces<string>(StatusCodes.Status200OK, "text/plain; charset=utf-8")
        .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
        .WithRestContract(true, true)
        .WithMetadata(new RestApiResponseContract(
            200,
            [typeof(string)],
            ["text/plain; charset=utf-8"],
            null,
            [
                new RestApiHeaderContract("X-WELVORO-Output-Generation-Id", typeof(string), true,
                    "Identifies the current output-history generation for reconnect decisions."),
                new RestApiHeaderContract("X-WELVORO-Output-Next-After-Sequence", typeof(long), true,
                    "Monotonic cursor to use as afterSequence for the next page."),
                new RestApiHeaderContract("X-WELVORO-Output-Has-More", typeof(bool), true,
                    "True when more matching stdout/stderr lines are available after this page."),
                new RestApiHeaderContract("X-WELVORO-Output-History-Truncated", typeof(bool), true,
                    "True when history has been truncated; reconnect or use afterSequence with the current generation.")
            ]));
    }

    /// <summary>
    /// Splits on commas, trims each piece and drops empty pieces. So null or "" yields an empty
    /// list, and " info, ,error " yields ["info","error"]. No case normalisation or duplicate
    /// removal happens here.
    /// </summary>
    private static IReadOnlyList<string> SelectedLevels(string? levels) =>
        (levels ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
