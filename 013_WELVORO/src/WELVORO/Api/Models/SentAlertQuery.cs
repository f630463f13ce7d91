/*
 * Immutable data records for sent alerts, with no logic or validation: a query with search,
 * date-range, status, platform and account filters plus sorting and paging options; order prices
 * beside current quotes for a late trade; and an execution account's settings and connection
 * state.
 */
using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>
/// Filter, sorting and paging options for listing sent alerts.
/// </summary>
public sealed record SentAlertQuery
{
    /// <summary>
    /// Every filter here is nullable and nothing in the record checks it, so what null or an empty
    /// list means is decided by the code that reads the query.
    /// </summary>
    public string? Search { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public string? Symbol { get; init; }
    public List<string>? Statuses { get; init; }
    public string? Platform { get; init; }
    public string? AccountId { get; init; }
    public Dictionary<string, List<string>>? Filters { get; init; }
    public string? GroupBy { get; init; }
    public bool IncludeArchived { get; init; }
    public List<SentAlertSortKey>? SortKeys { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int Offset { get; init; }
    public string? Cursor { get; init; }
    /// <summary>The first sort column and its direction, then the further ones; the page's size and the client's UTC offset for day groups.</summary>
    public string? Sort { get; init; }
    /// <summary>
    /// Descending starts true, so a query that sets no direction asks for descending order.
    /// </summary>
    public bool Descending { get; init; } = true;
    public List<SentAlertSortKey>? ThenBy { get; init; }
    /// <summary>
    /// Limit defaults to 100, while Page, PageSize, Offset and UtcOffsetMinutes default to zero.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int UtcOffsetMinutes { get; init; }
}

/// <summary>
/// Positional record: arguments bind by order, so reordering these parameters silently changes
/// callers that pass them positionally.
/// </summary>
public sealed record SentAlertLateTradeQuote(string? Symbol, bool HadOrderSpecifiedPrices, string? OrderEntryBid, string? OrderEntryAsk, decimal? OrderLimitPrice,
    decimal? OrderStopPrice, decimal? OrderPrice, string? OrderSide, string? OrderType, List<string>? QuoteWarnings, string? ConnectedPlatform,
    decimal? CurrentBid, decimal? CurrentAsk, decimal? CurrentMarketPrice, DateTime? FetchedAt);

public sealed record AlertExecutionAccountDto(string Id, string? Login, string? PlatformUserId, string? Alias, string? Platform, bool IsDefaultForComparison,
    string? AccountType, string? ExitFlowEnvironment, decimal? Commission, string? CurrencyCode, bool IsCustom, bool IsReadOnly,
    bool IsConnected, string? DataProvider);
