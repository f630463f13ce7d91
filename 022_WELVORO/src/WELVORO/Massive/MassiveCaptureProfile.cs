namespace WELVORO.Massive;

/// <summary>The dataset versions and transport a filtered archive capacity plan is written for.</summary>
internal static class MassiveCaptureProfile
{
    internal const string TradeSchema = "trades_v1";
    internal const string QuoteSchema = MassiveQuoteArchive.SipBlockSchema;
    internal const string TradeArchiveTransport = nameof(MassiveTradeArchiveTransport.FlatFiles);
}
