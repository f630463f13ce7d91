/*
 * Maps research HTTP requests onto service calls and turns known failures into JSON error
 * responses. The cTrader comparison handler passes account and symbol to the comparison service
 * and takes the HTTP status and error code from the thrown exception. LoadAllTradesAsync reads
 * stored trades in pages of 5000 until the reported total is reached. The walk-forward preview
 * handler deserializes the body, copies it into a WalkForwardRequest and returns 400 for bad JSON
 * or rejected parameters.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Serialization;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

public static partial class ResearchV2Endpoints
{
    public static async Task<IResult> GetCtraderComparisonTradesAsync(
        CTraderComparisonService comparisonService,
        string accountId,
        string symbol,
        CancellationToken cancellationToken)
    {
        try
        {
            var response = await comparisonService.GetTradePairsAsync(
                accountId,
                symbol,
                cancellationToken).ConfigureAwait(false);
            return Results.Ok(response);
        }
        catch (CTraderComparisonTradesException ex)
        {
            // Only CTraderComparisonTradesException is caught here, and the exception supplies the
            // status code, so other exceptions propagate.
            return Results.Json(
                new ErrorResponse { Error = ex.Message, ErrorCode = ex.ErrorCode },
                statusCode: ex.StatusCode);
        }
    }

    internal static async Task<List<TradeDto>?> LoadAllTradesAsync(
        ResultSerializer serializer,
        string resultKey)
    {
        var trades = new List<TradeDto>();
        var offset = 0;
        while (true)
        {
            var page = await serializer.LoadTradesPageAsync(resultKey, offset, 5000).ConfigureAwait(false);
            // A missing first page means no stored result and gives null, while a missing later
            // page returns the trades already collected.
            if (page == null)
                return offset == 0 ? null : trades;

            trades.AddRange(page.Trades);
            offset += page.Trades.Count;
            // With a total of 12000, pages start at offsets 0, 5000 and 10000, and the loop ends
            // once offset reaches 12000. An empty page also ends the loop when the reported total
            // exceeds the stored rows.
            if (page.Trades.Count == 0 || offset >= page.TotalCount)
                return trades;
        }
    }

    private static async Task<IResult> PreviewWalkForwardWindowsAsync(
        HttpRequest httpRequest,
        CancellationToken cancellationToken)
    {
        WalkForwardWindowPreviewRequest? request;
        try
        {
            request = await WelvoroJsonSerializer.DeserializeAsync<WalkForwardWindowPreviewRequest>(httpRequest.Body, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            return Results.BadRequest(new ErrorResponse { Error = "Invalid preview data: " + ex.Message, ErrorCode = "JsonException" });
        }

        // A JSON literal null deserializes without throwing, so it needs its own check.
        if (request is null)
            return Results.BadRequest(new ErrorResponse { Error = "The request body must be a valid walk-forward preview JSON object.", ErrorCode = "JsonException" });

        var legacyRequest = new WalkForwardRequest
        {
            StartDate = request.StartDate,
            EndDate = request.EndDate,
            Mode = request.Mode,
            NumberOfWindows = request.NumberOfWindows,
            InSampleRatio = request.InSampleRatio,
            WindowSizeDays = request.WindowSizeDays,
            StepSizeDays = request.StepSizeDays,
            InnerValidation = request.InnerValidation,
            PurgeGapDays = request.PurgeGapDays
        };

        try
        {
            return Results.Ok(WalkForwardService.PreviewWindows(legacyRequest));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or OverflowException)
        {
            // The error code is the exception's type name, such as ArgumentException.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = ex.GetType().Name });
        }
    }
}
