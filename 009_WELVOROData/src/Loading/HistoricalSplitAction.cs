using System;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>Represents a split applied to one symbol at a specific time.</summary>
/// <param name="Id">Stable corporate-action identifier.</param>
/// <param name="Symbol">Split symbol.</param>
/// <param name="EffectiveAtUtc">Effective UTC timestamp.</param>
/// <param name="SplitFrom">Split ratio from.</param>
/// <param name="SplitTo">Split ratio to.</param>
public sealed record HistoricalSplitAction(
    string Id,
    Symbol Symbol,
    DateTime EffectiveAtUtc,
    decimal SplitFrom,
    decimal SplitTo) : HistoricalCorporateAction(Id, Symbol, EffectiveAtUtc);
