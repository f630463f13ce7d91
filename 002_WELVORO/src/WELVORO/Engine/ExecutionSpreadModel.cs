/*
 * Enumerates the execution spread models, from none through fixed price to source bid/ask.
 */
using System.Runtime.CompilerServices;

namespace WELVORO.Engine;
public enum ExecutionSpreadModel
{
    None = 0,
    FixedPrice = 1,
    SourceBidAsk = 2
}
