/*
 * Three immutable records carry execution route data at the API boundary: a per-symbol route
 * contract, one row of a route check result, and an instrument bound to a live session. They hold
 * no logic. Each required member must be set in an object initializer, and each nullable member
 * stays null when not supplied.
 */
using System;
using System.Collections.Generic;
using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>
/// As a record, two contracts compare equal only when every property matches, null ones included.
/// </summary>
public sealed record LiveSymbolRouteContractDto
{
    public required string Role { get; init; }
    public required string Symbol { get; init; }
    public string? ProviderId { get; init; }
    public string? Account { get; init; }
    public string? AssetFamily { get; init; }
    public string? QuoteCurrency { get; init; }
    public decimal? TickSize { get; init; }
    public decimal? LotSize { get; init; }
    public decimal? MinQuantity { get; init; }
    public string? QuantityUnit { get; init; }
    public string? TradingHours { get; init; }
    public int? ContractMonth { get; init; }
    public string? ExpirationDate { get; init; }
}

public sealed record LiveSymbolRouteCheckRowDto
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Result { get; init; }
    public string? Broker { get; init; }
    public string? Live { get; init; }
    public string? History { get; init; }
    public string? Message { get; init; }
}

public sealed record LiveSessionInstrumentDto
{
    public required string Id { get; init; }
    public required string Symbol { get; init; }
    public string? BrokerId { get; init; }
    public string? BrokerSymbol { get; init; }
    public string? BrokerAccountId { get; init; }
    public string? LiveDataSymbol { get; init; }
    public string? HistoricalDataSymbol { get; init; }
    public string? DataResolution { get; init; }
    public string? SourceResolution { get; init; }
    public string? DataFeedId { get; init; }
    public string? DataFeedAccountId { get; init; }
    public string? ExecutionAccountId { get; init; }
    public bool? IsDemo { get; init; }
    public string? Source { get; init; }
    public DateTime? AddedAtUtc { get; init; }
    /// <summary>
    /// Typed as a read-only interface, the list exposes no methods for adding or removing routes
    /// through this property.
    /// </summary>
    public IReadOnlyList<CurrencyConversionRouteDeclaration>? CurrencyConversionRoutes { get; init; }
}
