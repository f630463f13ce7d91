using System.Runtime.InteropServices;

namespace WELVORO.Engine.Native;

/// <summary>
/// Rust-owned pending-order fill decision.
/// </summary>
/// <param name="HasFill">Whether the bar reached the order trigger.</param>
/// <param name="FillPrice">Legacy managed-compatible fill price.</param>
/// <param name="StopTriggered">Whether a stop order moved to market before filling.</param>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct NativeOrderFillDecision(
    bool HasFill,
    decimal FillPrice,
    bool StopTriggered);
