/*
 * Declares the live broker's transport health snapshot, the symbol search request, result and
 * response, and the request for one page of tick-print history. Requests check themselves through
 * Validate, and search results through EnsureValid; each throws rather than returning a status.
 * The asset-class limit is 32 characters and the tick window limit comes from the shared limits
 * class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerTransportHealth(
    bool IsConnected,
    long Generation,
    DateTime? LastInboundUtc);

public sealed record LiveBrokerSymbolSearchResult(
    string Symbol,
    string AssetClass,
    long SymbolId)
{
    /// <summary>
    /// Returns the same instance so it can be chained after construction. It throws
    /// InvalidDataException if SymbolId is not positive, or if AssetClass is blank, longer than 32
    /// characters or holds control characters.
    /// </summary>
    public LiveBrokerSymbolSearchResult EnsureValid()
    {
        LiveBrokerMarketDataRoute.ValidateIdentifier(Symbol);
        if (SymbolId <= 0 ||
            string.IsNullOrWhiteSpace(AssetClass) ||
            AssetClass.Length > 32 ||
            AssetClass.Any(char.IsControl))
        {
            throw new InvalidDataException("Live broker symbol search response failed validation.");
        }

        return this;
    }
}

public sealed record LiveBrokerSymbolSearchRequest
{
    public required string Query { get; init; }
    public string? AssetClass { get; init; }

    public void Validate()
    {
        LiveBrokerMarketDataRoute.ValidateIdentifier(Query);
        // A null filter skips the asset-class checks. Unlike the result check, an empty or
        // whitespace filter passes here.
        if (AssetClass is null)
        {
            return;
        }

        if (AssetClass.Length > 32 ||
            AssetClass.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Live broker asset-class filter is outside the configured bounds.");
        }
    }
}

public sealed record LiveBrokerSymbolSearchResponse
{
    public required IReadOnlyList<LiveBrokerSymbolSearchResult> Symbols { get; init; }
}

/// <summary>
/// Bounds for the tick-print history window.
/// </summary>
public static class LiveBrokerTradeTickHistoryLimits
{
    public const int MaximumPrintsPerPage = 5_000;

    /// <summary>
    /// Maximum inclusive span [<see cref="LiveBrokerTradeTicksRequest.FromTimestamp"/>,
    /// <see cref="LiveBrokerTradeTicksRequest.ToTimestamp"/>].
    /// </summary>
    public static readonly TimeSpan MaximumWindow = TimeSpan.FromMinutes(15);
}

/// <summary>
/// Requests one page of the tick-print history for the window
/// [<see cref="FromTimestamp"/>, <see cref="ToTimestamp"/>] in milliseconds.
/// </summary>
public sealed class LiveBrokerTradeTicksRequest
{
    public long SymbolId { get; init; }

    public long FromTimestamp { get; init; }
    public long ToTimestamp { get; init; }
    public int SkipAtFromTimestamp { get; init; }

    public void Validate()
    {
        if (SymbolId <= 0)
        {
            throw new InvalidDataException("Trade tick history request symbol is outside the valid range.");
        }

        // Equal bounds pass, so a window covering a single millisecond is allowed.
        if (FromTimestamp <= 0 || ToTimestamp < FromTimestamp)
        {
            throw new InvalidDataException("Trade tick history request has reversed bounds.");
        }

        if (SkipAtFromTimestamp < 0)
        {
            throw new InvalidDataException("Trade tick history request skip count must be non-negative.");
        }

        // The span is an exclusive difference. For example, the limit is 900,000 ms; From 1,000
        // with To 901,000 passes, but To 901,001 throws.
        if (ToTimestamp - FromTimestamp >
            (long)LiveBrokerTradeTickHistoryLimits.MaximumWindow.TotalMilliseconds)
        {
            throw new InvalidDataException(FormattableString.Invariant(
                $"Trade tick history request window exceeds the {LiveBrokerTradeTickHistoryLimits.MaximumWindow.TotalMinutes}-minute cap."));
        }
    }
}
