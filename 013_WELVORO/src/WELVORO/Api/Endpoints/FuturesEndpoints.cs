/*
 * Turns HTTP input for the futures roll table into calls on FuturesRollTableService and returns
 * each outcome as an IResult. Each handler first resolves the provider key and, where dates are
 * given, parses them. A failed check returns its prepared error result at once, before the service
 * is called. FuturesRollTableException from the service is turned into a response by
 * RollTableError, and other exceptions propagate. The two delete handlers respond with the
 * contract's row, read again after the change.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Futures roll-table handlers: listing the roll schedule and managing
/// per-contract manual overrides and frozen offsets.
/// </summary>
public static partial class FuturesEndpoints
{
    private static async Task<IResult> GetSeedTableAsync(
        FuturesRollTableService roll,
        string providerKey,
        string? rollTradingDateFrom,
        string? rollTradingDateTo,
        string? contract,
        CancellationToken cancellationToken)
    {
        // The provider is checked before either date, so a bad provider key is reported even when
        // the dates are also invalid.
        if (!TryResolveFuturesProvider(providerKey, out var provider, out var error))
            return error!;

        // Each bound arrives as an optional query string. nameof passes the parameter's name along
        // with its value, so each bound is validated separately.
        if (!TryParseDate(rollTradingDateFrom, nameof(rollTradingDateFrom), out var from, out var fromError))
            return fromError!;

        if (!TryParseDate(rollTradingDateTo, nameof(rollTradingDateTo), out var to, out var toError))
            return toError!;

        try
        {
            // A missing contract filter is passed to the service as an empty string, never as
            // null.
            var rows = await roll.ListAsync(provider, contract ?? string.Empty, from, to, cancellationToken).ConfigureAwait(false);
            return Results.Ok(rows);
        }
        catch (FuturesRollTableException ex)
        {
            return RollTableError(ex);
        }
    }

    private static async Task<IResult> SetOverrideAsync(
        FuturesRollTableService roll,
        FuturesRollOverrideRequest? request,
        CancellationToken cancellationToken)
    {
        if (request is null)
            return BadRequest("Request body is required");

        if (!TryResolveFuturesProvider(request.Provider, out var provider, out var error))
            return error!;

        // Here the name passed is "RollTradingDate", the body property, not a query parameter
        // name.
        if (!TryParseDate(request.RollTradingDate, nameof(request.RollTradingDate), out var rollTradingDate, out var dateError))
            return dateError!;

        try
        {
            // The three nullable clear flags default to false when the body omits them, so leaving
            // them out never requests a clear.
            var result = await roll.SetOverrideAsync(
                provider,
                request.Contract ?? string.Empty,
                rollTradingDate,
                request.Offset,
                request.Clear ?? false,
                request.ClearRollTradingDate ?? false,
                request.ClearOffset ?? false,
                cancellationToken).ConfigureAwait(false);
            return Results.Ok(result);
        }
        catch (FuturesRollTableException ex)
        {
            return RollTableError(ex);
        }
    }

    private static async Task<IResult> DeleteOverrideAsync(
        FuturesRollTableService roll,
        string providerKey,
        string contract,
        CancellationToken cancellationToken)
    {
        if (!TryResolveFuturesProvider(providerKey, out var provider, out var error))
            return error!;

        try
        {
            // The override is removed with a synchronous call, then the row is fetched so the
            // response reflects the contract after deletion.
            roll.DeleteOverride(provider, contract ?? string.Empty);
            return Results.Ok(await roll.GetRowAsync(provider, contract, cancellationToken).ConfigureAwait(false));
        }
        catch (FuturesRollTableException ex)
        {
            return RollTableError(ex);
        }
    }

    private static async Task<IResult> DeleteFrozenOffsetAsync(
        FuturesRollTableService roll,
        string providerKey,
        string contract,
        CancellationToken cancellationToken)
    {
        if (!TryResolveFuturesProvider(providerKey, out var provider, out var error))
            return error!;

        try
        {
            // The frozen offset removal is awaited to completion before the row is fetched, so the
            // returned row is read after the delete.
            await roll.DeleteFrozenOffsetAsync(provider, contract ?? string.Empty, cancellationToken).ConfigureAwait(false);
            return Results.Ok(await roll.GetRowAsync(provider, contract, cancellationToken).ConfigureAwait(false));
        }
        catch (FuturesRollTableException ex)
        {
            return RollTableError(ex);
        }
    }
}
