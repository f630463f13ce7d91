namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService
    {
        private sealed record PriceLimits(
            string BrokerKey,
            decimal? StopPrice,
            decimal? LimitPrice,
            decimal? TakeProfit,
            decimal? StopLoss);

        private sealed partial record InstrumentRequest(
            decimal? Threshold,
            decimal? MinPrice,
            string Description,
            string Tag,
            IReadOnlyList<long> InstrumentIds);

        /// <summary>
        /// Record equality compares Levels by reference, not element by element.
        /// </summary>
        private sealed record EntryOrderRequest(
            decimal MinSize,
            string Label,
            string Key,
            SnapshotProtection Protection,
            IReadOnlyList<long> Levels,
            decimal Limit)
        {
            /// <summary>
            /// These settable properties take part in record equality, so changing one changes Equals
            /// and the hash code.
            /// </summary>
            public bool IsEnabled { get; set; }
            public bool IsReduceOnly { get; set; }
            public bool IsArmed { get; set; }
            public decimal Tolerance { get; set; }
            public EntryProtectionResult Exit { get; set; }
        }
    }
}
