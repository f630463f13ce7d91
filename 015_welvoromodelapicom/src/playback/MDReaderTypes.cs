/*
 * Kinds of market-data reader for AMEngine.CreateMDReader; the upper-case names are aliases of the
 * same three values.
 */
namespace welvoro.model.api.com.playback
{
    public enum MDReaderTypes
    {
        OneTickCloud_Book10,
        OneTickCloud_TAQ_Trades,
        EconomicNumbers,
        OTC_BOOK_10 = OneTickCloud_Book10,
        OTC_TAQ_TRADES = OneTickCloud_TAQ_Trades,
        TREASURY_YIELD = EconomicNumbers
    }
}
