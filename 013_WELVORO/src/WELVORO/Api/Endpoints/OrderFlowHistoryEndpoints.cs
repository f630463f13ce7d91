/*
 * Serves order-flow history through the service's GetHistory, which reads its parameters from a
 * request's query string. The strategy variant rewrites that query from the resolved live session
 * first. Both handlers share RunAsync to turn the result or an OrderFlowHistoryException into an
 * HTTP response.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class OrderFlowHistoryEndpoints
{
    public static async Task<IResult> Get(HttpRequest request, OrderFlowHistoryService service, CancellationToken cancellationToken)
    {
        return await RunAsync(() => service.GetHistory(request));
    }

    /// <summary>
    /// Symbol and venue always come from the resolved strategy. A timeframe sent by the caller is
    /// kept; otherwise the session's Timeframe fills it.
    /// </summary>
    public static async Task<IResult> GetOrdersForStrategy(string target, HttpRequest request, OrderFlowHistoryService service, LiveTradingService liveTradingService, CancellationToken cancellationToken)
    {
        // Checked before the target is resolved, so these keys get a 400 even when the strategy is
        // unknown.
        if (request.Query.ContainsKey("symbol") || request.Query.ContainsKey("venue"))
            return Error(400, "INVALID_QUERY", "Symbol and venue are resolved from the strategy and cannot be overridden.");

        var session = liveTradingService.ResolveOrderFlowHistoryTarget(target);
        if (session is null)
            return Error(404, "NOT_FOUND", $"Strategy '{target}' not found.");

        IQueryCollection query = request.Query;
        {
            // Example: ?timeframe=1h&limit=50 keeps both values and gains the session's symbol and
            // venue; a query without timeframe also gets the session's Timeframe.
            var replacement = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>(query, StringComparer.OrdinalIgnoreCase);
            replacement["symbol"] = session.Symbol;
            replacement["venue"] = session.VenueId;
            if (!replacement.ContainsKey("timeframe"))
                replacement["timeframe"] = session.Timeframe;
            query = new QueryCollection(replacement);
        }

        // The rewritten query travels on a fresh request, not on the caller's.
        return await RunAsync(() => service.GetHistory(new DefaultHttpContext { Request = { QueryString = QueryString.Create(query) } }.Request));
    }

    private static async Task<IResult> RunAsync(Func<OrderFlowHistoryResponse> handler)
    {
        try
        {
            // Only OrderFlowHistoryException is mapped here; any other exception propagates.
            var response = await Task.Run(handler).ConfigureAwait(false);
            return Results.Ok(response);
        }
        catch (OrderFlowHistoryException ex)
        {
            return Error(ex.StatusCode, ex.ErrorCode, ex.Message);
        }
    }
}
