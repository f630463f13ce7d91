/*
 * Record pairing an expected and actual Order for a symbol, with presence flags and reason.
 */
using WELVORO.Core.Models;

namespace Backtesting;

internal sealed record OrderPairKey(
    bool HasExpected,
    string Symbol,
    bool HasActual,
    Order Expected,
    Order Actual,
    string Reason);
