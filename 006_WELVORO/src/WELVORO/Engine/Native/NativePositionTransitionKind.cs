// Purpose: Represent signed net-position transitions through the WELVORO.Engine native ABI.
// Owns: ABI-facing position transition kinds.

namespace WELVORO.Engine.Native
{
    /// <summary>
    /// Numbering starts at 1, so a zeroed value matches no kind.
    /// </summary>
    public enum NativePositionTransitionKind
    {
        OpenIncrease = 1,
        Reduce = 2,
        Close = 3,
        Reverse = 4
    }
}
