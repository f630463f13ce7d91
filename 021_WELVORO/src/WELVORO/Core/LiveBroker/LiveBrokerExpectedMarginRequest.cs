/*
 * Pairs a new-order protocol request with a flag for an expected-margin query.
 */
namespace WELVORO.Core.LiveBroker
{
    public sealed class LiveBrokerExpectedMarginRequest
    {
        public ProtoOANewOrderReq OrderRequest { get; init; } = null!;
        public bool ConvertedAccountCurrencyEligible { get; init; }
    }
}
