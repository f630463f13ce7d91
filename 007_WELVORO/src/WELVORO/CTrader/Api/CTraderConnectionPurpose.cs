/*
 * Distinguishes connections used for live data from those for historical data.
 */
namespace WELVORO.CTrader.Api;

public enum CTraderConnectionPurpose
{
    Live,
    Historical,
}
