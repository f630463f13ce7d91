/*
 * Declares private nested value types for the order manager: a settlement record of computed cash,
 * converted commission and realized PnL plus margin changes, a fingerprint identifying a broker
 * fill by order, quantity, price and UTC time, and a mutable entry pairing a fingerprint with its
 * result and progress flags.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private sealed record FillSettlement(
        decimal NextCash,
        decimal ConvertedCommission,
        decimal ConvertedRealizedPnl,
        decimal NextPositionMargin,
        IReadOnlyList<(long, decimal)> RecalculatedDirectionMargins,
        bool RemovePositionMargin);

    /// <summary>
    /// As a record struct, two fingerprints are equal only when all four fields match, so it can
    /// serve as a value key.
    /// </summary>
    private readonly record struct BrokerFillFingerprint(
        long OrderId,
        decimal FillQuantity,
        decimal FillPrice,
        DateTime FillTimeUtc);

    private readonly record struct AssetReduction(Symbol Symbol, decimal Quantity);

    private sealed class AuthoritativeBrokerFillEntry
    {
        public AuthoritativeBrokerFillEntry(BrokerFillFingerprint fingerprint, AuthoritativeBrokerFillResult? result)
        {
            Fingerprint = fingerprint;
            Result = result;
        }

        public BrokerFillFingerprint Fingerprint { get; }

        public AuthoritativeBrokerFillResult? Result { get; private set; }

        public bool ProjectionCompleted { get; private set; }

        public bool OrderTerminal { get; set; }

        public bool EvictionQueued { get; set; }

        public AssetReduction? ReceivedAssetReduction { get; private set; }

        /// <summary>
        /// Overwrites any earlier reduction and result, even when the new result is null.
        /// </summary>
        public void RecordAssetReduction(AssetReduction reduction, AuthoritativeBrokerFillResult? result)
        {
            ReceivedAssetReduction = reduction;
            Result = result;
        }

        /// <summary>
        /// Sets the projection flag and drops the held result, so Result reads null afterwards.
        /// </summary>
        public void CompleteProjection()
        {
            ProjectionCompleted = true;
            Result = null;
        }
    }

    private readonly record struct ScopeGroupKey(string ScopeIdentity, string GroupId);
}
