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
        private readonly decimal a;
        private readonly decimal B;
        private readonly decimal b;
        private readonly decimal C;
        private readonly decimal c;
        private readonly long cuo;
    }

    private readonly partial record struct PriceVersionKey
    {
        public int AccountIndex { get; init; }
        public Position Position { get; init; }
        public int PriceKey { get; init; }
        public long PriceVersion { get; init; }
    }
}
