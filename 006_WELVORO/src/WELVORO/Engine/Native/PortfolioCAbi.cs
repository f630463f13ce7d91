// Purpose: Represent portfolio analytics results and flags through the native ABI.
// Owns: ABI-facing native portfolio analytics flags, window and result layouts.

using System;
using System.Runtime.InteropServices;

namespace WELVORO.Engine.Native;

/// <summary>
/// Bits may be combined, and each bit value must match the native side; add new bits without moving
/// existing ones.
/// </summary>
[Flags]
public enum NativePortfolioAnalyticsFlags : uint
{
    None = 0,
    Linearity = 1 << 0,
    Jump = 1 << 1,
    Rolling = 1 << 2,
    Concentration = 1 << 3
}

[StructLayout(LayoutKind.Sequential)]
public struct NativePortfolioAnalyticsWindow
{
    public int ScheduleIndex;
    /// <summary>
    /// Fills the four bytes before ReturnPct, so the struct is 16 bytes with no hidden padding.
    /// </summary>
    private int Reserved;
    public double ReturnPct;
}

[StructLayout(LayoutKind.Sequential)]
public struct NativePortfolioAnalyticsResult
{
    internal uint MetricFlags;
    internal uint ExtraFlags;
    public int WindowCount;
    /// <summary>
    /// Keeps the header at 16 bytes so every double that follows starts on an 8-byte boundary.
    /// </summary>
    private int Reserved;
    public double LinearityScore;
    public double JumpPercentilePct;
    public double WeightConcentration;
    public double MedianReturnPct;
    public double WorstReturnPct;
    public double StabilityScore;
}
