using System.Runtime.InteropServices;

namespace WELVORO.Engine.Native
{
    /// <summary>
    /// Rust-owned PGIF 1.7 netting lifecycle decision.
    /// </summary>
    /// <param name="CloseExistingTrade">Whether the existing same-symbol trade should be closed.</param>
    /// <param name="OpenNewTrade">Whether the new trade request should still execute.</param>
    /// <param name="NewTradeDirection">Direction whose request charges must be released after netting.</param>
    [StructLayout(LayoutKind.Sequential)]
    public readonly record struct NativeNettingTradeLifecycleDecision(
        bool CloseExistingTrade,
        bool OpenNewTrade,
        NativeTradeDirection NewTradeDirection);
}

namespace Layouts
{
    /// <summary>
    /// Private translation object for the PGIF 1.7 netting-lifecycle helper.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NettingDecisionMapper
    {
        /// <summary>Close-existing lifecycle byte C ABI value.</summary>
        private int closeExistingTrade;
        /// <summary>Open-new lifecycle byte C ABI value.</summary>
        private int openNewTrade;
        /// <summary>New-trade direction C ABI value.</summary>
        private int newTradeDirection;

        /// <summary>
        /// Materializes the unmanaged lifecycle decision into a C# contract.
        /// </summary>
        /// <returns>Public managed contract.</returns>
        public readonly WELVORO.Engine.Native.NativeNettingTradeLifecycleDecision ToDecision()
        {
            // Any nonzero int counts as true, not only 1. The enum cast is unchecked, so an
            // integer outside NativeTradeDirection's named values passes through without an
            // exception. The three 32-bit fields are laid out sequentially, so their order must
            // match the native struct.
            return new WELVORO.Engine.Native.NativeNettingTradeLifecycleDecision(closeExistingTrade != 0, this.openNewTrade != 0, (WELVORO.Engine.Native.NativeTradeDirection)this.newTradeDirection);
        }
   }
}
