/*
 * Security, tick and position-accounting kinds, each implicitly numbered in declaration order.
 */
namespace WELVORO.Core.Models;

public enum SecurityType
{
    Equity,
    Forex,
    Cfd,
    Future,
    Option,
    Crypto,
    Index,
    Commodity
}

public enum TickType
{
    Trade,
    Quote
}

public enum PositionAccountingMode
{
    Netting,
    Hedging,
    Mixed
}
