using System.Text.Json.Serialization;

namespace WELVORO.Massive.Models;

/// <summary>
/// Represents a single historical cash dividend record returned by the Massive dividends endpoint.
/// </summary>
public sealed record MassiveDividendRecord
(
    /// <summary>Stock ticker this dividend belongs to.</summary>
    [property: JsonPropertyName("ticker")] string? Ticker,

    /// <summary>
    /// Ex-dividend date (ISO date string <c>YYYY-MM-DD</c>).
    /// Non-nullable — every valid dividend record must have an ex-date.
    /// </summary>
    [property: JsonPropertyName("ex_dividend_date")] DateOnly ExDividendDate,

    /// <summary>Cash amount paid per share in the dividend's <see cref="Currency"/>.</summary>
    [property: JsonPropertyName("cash_amount")] decimal? CashAmount,

    /// <summary>Historical price adjustment factor for calculating adjusted historical prices.</summary>
    [property: JsonPropertyName("historical_adjustment_factor")] decimal? HistoricalAdjustmentFactor,

    /// <summary>Currency in which the dividend was declared (e.g. <c>USD</c>).</summary>
    [property: JsonPropertyName("currency")] string? Currency,

    /// <summary>Massive dividend type code.</summary>
    [property: JsonPropertyName("distribution_type")] string? DistributionType,

    /// <summary>Unique Massive-assigned dividend record identifier.</summary>
    [property: JsonPropertyName("id")] string? Id = null,

    /// <summary>Declaration (announcement) date of the dividend.</summary>
    [property: JsonPropertyName("declaration_date")] DateOnly? DeclarationDate = default,

    /// <summary>Record date for entitlement to the dividend.</summary>
    [property: JsonPropertyName("record_date")] DateOnly? RecordDate = default,

    /// <summary>Payment date on which cash is credited to eligible shareholders.</summary>
    [property: JsonPropertyName("pay_date")] DateOnly? PayDate = default,

    /// <summary>Split-adjusted version of the cash amount.</summary>
    [property: JsonPropertyName("split_adjusted_cash_amount")] decimal? SplitAdjustedCashAmount = default,

    /// <summary>
    /// Dividend payment frequency per year: commonly 1 (annual), 2 (semi-annual),
    /// 4 (quarterly), 12 (monthly).
    /// </summary>
    [property: JsonPropertyName("frequency")] int? Frequency = default
);
