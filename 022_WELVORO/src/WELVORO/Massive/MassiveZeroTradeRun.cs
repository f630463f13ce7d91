using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Massive;

/// <summary>Maximal zero-trade interval, or an interval still open at the local HISTORICAL_OHLC_FILES end.
/// Open intervals are audited even when WELVORO cannot know the later years from that evidence set alone.</summary>
public sealed record MassiveZeroTradeRun(
    string Symbol, DateOnly FirstSession, DateOnly LastSession,
    int Sessions, bool OpenAtEnd, bool CoveredByLedger);
