/*
 * Market and venue identifiers are numbered implicitly from zero, so inserting a member before the
 * end shifts every later value.
 */
namespace WELVORO.Core.Models;

public enum Market
{
    USA,
    FXCM,
    Oanda,
    Binance,
    Coinbase,
    Alpaca,
    InteractiveBrokers,
    Massive,
    CTrader,
    Custom,
    Rithmic,
    AlpacaCrypto,
    InteractiveBrokersCrypto,
    Cqg,
    Crypto,
    Forex,
    Cme,
    CmeMini,
    NymexMini,
    NyseArca,
    USFirmA,
    Futures,
    Continuous,
    Indices,
    WS,
    Manual,
    CryptoIbHistorical,
    Tradovate,
    NinjaTrader,
    BinanceFutures
}
