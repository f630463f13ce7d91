using System;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>Represents one corporate action that occurred in time.</summary>
/// <param name="Id">Stable corporate-action identifier.</param>
/// <param name="Symbol">Affected symbol.</param>
/// <param name="EffectiveAtUtc">Effective UTC timestamp.</param>
public abstract record HistoricalCorporateAction(string Id, Symbol Symbol, DateTime EffectiveAtUtc);
