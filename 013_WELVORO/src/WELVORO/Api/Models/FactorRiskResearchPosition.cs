/*
 * Immutable record for one research position: asset id or symbol, quantity, and reference price
 * with its date. Weight and Notional default to zero when unset.
 */
using System;

namespace WELVORO.Api.Models;

public sealed record FactorRiskResearchPosition
{
    public string? AssetId { get; init; }

    public string? Symbol { get; init; }

    public decimal? Quantity { get; init; }

    public decimal? ReferencePrice { get; init; }

    public DateOnly? ReferencePriceDate { get; init; }

    public double Weight { get; init; }

    public decimal Notional { get; init; }

    public string? QuantityBasis { get; init; }
}
