using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

/// <summary>
/// Spot quotes onto the session's chart and an additional instrument's execution view, through
/// TryConvertSpotPrices and UpdateSpotTimestamp.
/// </summary>
public sealed partial class LiveTradingService
{
    /// <summary>Puts a converted quote on the session's chart; only the session's own symbol is charted.</summary>
    private void ApplyQuoteUpdate(LiveSessionEntry session, ProtoOASpotEvent spot, bool isPrimary)
    {
        if (!isPrimary || !TryConvertSpotPrices(session, spot, out decimal bid, out decimal ask))
            return;
        lock (session.ChartSession.QuoteLock)
        {
            session.ChartSession.LastBid = bid;
            session.ChartSession.LastAsk = ask;
        }
    }

    /// <summary>A quote of an additional instrument goes to the instrument's execution view, whose own symbol it is.</summary>
    private void UpdateInstrumentSpotTimestamp(LiveSessionEntry session, AdditionalInstrument instrument, ProtoOASpotEvent spot, bool isPrimary)
    {
        if (instrument.ExecutionView is { } view)
            UpdateSpotTimestamp(view, spot, isPrimary);
    }
}
