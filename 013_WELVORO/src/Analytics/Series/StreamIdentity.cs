namespace Analytics.Series;

/// <summary>The instrument, symbol and timeframe that name one stored bar stream.</summary>
internal sealed record StreamIdentity(string InstrumentId, string Symbol, string Timeframe);
