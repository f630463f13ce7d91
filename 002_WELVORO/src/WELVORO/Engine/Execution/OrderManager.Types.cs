using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

/// <summary>
/// The constructors, properties and backing fields that the other parts of these nested types
/// read.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>The scope and group that commissions accumulate under.</summary>
    private readonly partial struct CommissionGroupKey
    {
        public CommissionGroupKey(string ScopeIdentity, string GroupId)
        {
            this.ScopeIdentity = ScopeIdentity;
            this.GroupId = GroupId;
        }

        public string ScopeIdentity { get; init; }
        public string GroupId { get; init; }
    }

    public sealed partial record AuthoritativeBrokerCloseEconomics
    {
        private readonly decimal _grossProfit;
        private readonly decimal _commissionAdjustment;
        private readonly decimal _swapAdjustment;
        private readonly decimal _pnlConversionFeeAdjustment;
        private readonly decimal _resultingAccountBalance;
        private readonly long _balanceVersion;
    }

    private readonly partial record struct PriceVersionKey
    {
        public int AccountIndex { get; init; }
        public Position Position { get; init; }
        public int PriceKey { get; init; }
        public long PriceVersion { get; init; }
    }
}
