// Purpose: Represent deterministic optimization equity metric contracts through the native ABI.
// Owns: ABI-facing equity metric and risk metric result structures.

using System.Runtime.InteropServices;

namespace WELVORO.Engine.Native;

[StructLayout(LayoutKind.Sequential)]
public struct NativeOptimizationEquityMetricsResult
{
    public double SharpeRatio;
    public double SortinoRatio;
    public double RecencyWeightedAnnualReturn;
    public double AnnualizedReturn;
    public int DailyReturnCount;
    /// <summary>
    /// Each Has* flag tells whether the matching value was produced; read a value only when its
    /// flag is nonzero.
    /// </summary>
    public int HasAnnualizedReturn;
    public int HasSharpeRatio;
    public int HasSortinoRatio;
    public int HasRecencyWeightedAnnualReturn;
}

[StructLayout(LayoutKind.Sequential)]
public struct NativeOptimizationEquityRiskMetricsResult
{
    /// <summary>
    /// Size and version come first so the native side can recognise the layout it receives.
    /// </summary>
    public uint StructSize;
    public uint AbiVersion;
    public NativeOptimizationEquityMetricsResult Metrics;
    public double AnnualizedVolatility;
    public int HasAnnualizedVolatility;
    /// <summary>
    /// Pads the struct to a multiple of 8 bytes.
    /// </summary>
    public int Reserved;
}
