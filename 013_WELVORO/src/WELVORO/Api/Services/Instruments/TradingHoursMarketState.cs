using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services.Instruments;

/// <summary>Whether a market is open now, when that next changes (null: not within the lookahead), and which hours layer decided it.</summary>
public sealed record TradingHoursMarketState(bool IsOpen, DateTime? NextChangeUtc, TradingHoursLayer Layer);
