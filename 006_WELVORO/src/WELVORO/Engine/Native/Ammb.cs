// Purpose: Represent native AMMB record and tick-stream transport contracts.
// Owns: ABI-facing tick, bar source, timeframe, and record type enums.

namespace WELVORO.Engine.Native
{
    public enum NativeAmmbTickType
    {
        Trade = 0,
        Quote = 1
    }

    public enum NativeAmmbBarSourceType
    {
        Trade = 0,
        Quote = 1
    }

    /// <summary>
    /// The numbers are not in duration order, so don't compare them numerically to rank timeframes.
    /// </summary>
    public enum NativeAmmbTimeframeType
    {
        Minute = 0,
        Daily = 1,
        Tick = 2,
        Second = 3,
        FifteenMinute = 4,
        Hour = 5
    }

    /// <summary>
    /// Record type numbers are shared with native code; add new types at the end.
    /// </summary>
    public enum NativeAmmbRecordType
    {
        TradeBar = 0,
        QuoteBar = 1,
        TradeTick = 2,
        QuoteTick = 3,
        TradeBarWithCount = 4,
        RichTradeTick = 5,
        TradeBarWide = 6,
        WideTradeTick = 7,
        WideQuoteTick = 8,
        TradeBarWithExactMetadata = 9,
        WideRichTradeTick = 10,
        SymbolMetadata = 11
    }
}
