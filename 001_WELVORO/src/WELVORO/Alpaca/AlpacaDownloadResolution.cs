/*
 * Lists the data granularities a download can request: tick, quote tick, minute or daily.
 */
namespace WELVORO.Alpaca
{
    public enum AlpacaDownloadResolution
    {
        Tick,
        QuoteTick,
        Minute,
        Daily
    }
}
