using System;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>Represents a cash dividend applied to one symbol at a specific time.</summary>
/// <param name="Id">Stable corporate-action identifier.</param>
/// <param name="Symbol">Dividend symbol.</param>
/// <param name="ExDateUtc">Ex-dividend UTC date.</param>
/// <param name="PayDateUtc">Payment UTC date.</param>
/// <param name="CashAmountPerShare">Per-share cash amount.</param>
/// <param name="Currency">Dividend currency.</param>
public sealed record HistoricalCashDividendAction(
    string Id,
    Symbol Symbol,
    DateTime ExDateUtc,
    DateTime? PayDateUtc,
    decimal CashAmountPerShare,
    string Currency) : HistoricalCorporateAction(Id, Symbol, ExDateUtc);
