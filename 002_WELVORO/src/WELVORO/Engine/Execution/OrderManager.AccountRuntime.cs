/*
 * Declares nested data holders for OrderManager: mutable per-account state, per-symbol quantity
 * limits, and per-contract price state with a cached synthetic quote.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private sealed class MutableExecutionAccount
    {
        public required ExecutionAccountConfig Config { get; init; }

        /// <summary>
        /// Cash and StoppedOut are settable, while Config is fixed at initialization, so only these
        /// two change after the account is created.
        /// </summary>
        public required decimal Cash { get; set; }

        public HashSet<Symbol> Symbols { get; } = [];

        public bool StoppedOut { get; set; }
    }

    internal readonly record struct SymbolQuantityRules(
        decimal UnitsPerLot,
        OrderQuantityUnit QuantityUnit,
        decimal Step,
        decimal Minimum,
        decimal Maximum,
        bool EnforceStep)
    {
    }

    private sealed class PriceDistributionRuntime(
        LiveBrokerPriceContract contract,
        NativePriceGrid? nativeGrid)
    {
        public LiveBrokerPriceContract Contract { get; } = contract;

        public NativePriceGrid? NativeGrid { get; } = nativeGrid;

        /// <summary>
        /// True only for exactly one increment rule; an empty rule array or several rules both give
        /// false.
        /// </summary>
        public bool IsFixed => Contract.IncrementRules.Length == 1;

        /// <summary>
        /// Null until assigned; holds the latest synthetic quote for this contract.
        /// </summary>
        public SyntheticQuote? LastSyntheticQuote { get; set; }
    }

    private readonly partial record struct SyntheticQuote(
        decimal SourcePrice,
        decimal Spread,
        bool RoundToTick,
        bool UsesCTraderExecutionContract,
        (decimal Bid, decimal Ask) Quote);
}
