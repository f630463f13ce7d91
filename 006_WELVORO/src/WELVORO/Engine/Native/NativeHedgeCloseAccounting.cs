using System.Runtime.InteropServices;

namespace WELVORO.Engine.Native
{
    /// <summary>
    /// Rust-owned account-currency cash accounting for hedge closes.
    /// </summary>
    /// <param name="RealizedPnl">Direction-adjusted realized P/L before commission/swap totals.</param>
    /// <param name="CashImpact">Account-currency cash delta from the close.</param>
    /// <param name="TotalCashImpact">Account-currency cash delta after close charges.</param>
    public sealed record class NativeHedgeCloseAccounting(
        decimal RealizedPnl,
        decimal CashImpact,
        decimal TotalCashImpact);
}

namespace Layouts
{
    /// <summary>
    /// Private translation object for the PGIF 1.7 hedge-close accounting helper.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct HedgeCloseAccountingMapper
    {
        /// <summary>Realized P/L C ABI value.</summary>
        private CompactDecimal realizedPnl;
        /// <summary>Cash impact C ABI value.</summary>
        private CompactDecimal cashImpact;
        /// <summary>Total cash impact C ABI value.</summary>
        private CompactDecimal totalCashImpact;

        /// <summary>
        /// Materializes the decimal<->fixed-point translation into the public C# contract.
        /// </summary>
        /// <returns>Validated public managed contract.</returns>
        /// <exception cref="ArgumentException">Throws when a native decimal has invalid scale/flags.</exception>
        public readonly WELVORO.Engine.Native.NativeHedgeCloseAccounting ToAccounting()
        {
            // Each field converts on its own, and an invalid scale or flags throws before the
            // record is built, so no partly converted accounting leaves this method. All three
            // arguments are decimals, so the compiler won't catch a swap; keep them in the
            // record's order: RealizedPnl, CashImpact, TotalCashImpact.
            return new WELVORO.Engine.Native.NativeHedgeCloseAccounting(
        this.realizedPnl.ToDecimal(),
        this.cashImpact.ToDecimal(),
        this.totalCashImpact.ToDecimal());
        }
    }
}
