namespace WELVORO.Core.Futures;

/// <summary>
/// Parsed representation of a futures symbol such as <c>GCZ25</c>.
/// </summary>
public readonly record struct FuturesSymbolParts(
    string Root,
    char MonthCode,
    int Month,
    int Year)
{
    /// <summary>
    /// Packs year and month into one sortable number, e.g. 2025 and 12 give 202512.
    /// </summary>
    public int ContractMonth => Year * 100 + Month;

    /// <summary>
    /// Keeps only the last year digit, so 2025 gives GCZ5.
    /// </summary>
    public string ToShortSymbol() =>
        $"{Root}{MonthCode}{Year % 10}";

    public string ToLongSymbol() =>
        $"{Root}{MonthCode}{Year % 100:00}";
}
