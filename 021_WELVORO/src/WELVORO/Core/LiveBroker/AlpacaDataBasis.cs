namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Data bases stamped into Alpaca stock bar files.
/// </summary>
public static class AlpacaDataBasis
{
    /// <summary>
    /// The basis of bars built from SIP data, the one the Alpaca SIP store stamps.
    /// </summary>
    public static readonly string Sip = AlpacaStockFeeds.RawBarDataBasis(AlpacaStockFeeds.Sip);
}
