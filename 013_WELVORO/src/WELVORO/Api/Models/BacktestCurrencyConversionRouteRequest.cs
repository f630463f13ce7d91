/*
 * Immutable request record for one currency conversion route; JSON with unknown properties is
 * rejected, and string fields default to empty with length caps checked when data-annotation
 * validation runs.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>Optional engine-resolved FX route for a backtest.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BacktestCurrencyConversionRouteRequest
{
    [MaxLength(8)]
    public string FromQuote { get; init; } = string.Empty;

    /// <summary>
    /// ViaSymbol allows 16 characters, twice the limit of the quote fields.
    /// </summary>
    [MaxLength(16)]
    public string ViaSymbol { get; init; } = string.Empty;

    [MaxLength(8)]
    public string FromIntermediate { get; init; } = string.Empty;

    [MaxLength(8)]
    public string Intermediate { get; init; } = string.Empty;

    [MaxLength(8)]
    public string ToQuote { get; init; } = string.Empty;

    /// <summary>
    /// Priority defaults to zero when omitted.
    /// </summary>
    public int Priority { get; init; }
}
