using System.Collections.Generic;
using System.Text.Json;

namespace WELVORO.Massive;

using System;

/// <summary>
/// One Massive historical ticker row.
/// </summary>
public sealed record MassiveHistoricalTicker(string? Ticker, string? Name, string? Type, bool Active, string? CompositeFigi, string? ShareClassFigi, string? Cik, JsonElement ProviderRecord);

/// <summary>
/// Massive historical universe snapshot.
/// </summary>
public sealed record MassiveUniverseSnapshot(int SchemaVersion, DateOnly AsOfDate, DateTime FetchedAtUtc, IReadOnlyList<MassiveHistoricalTicker?>? Tickers);
