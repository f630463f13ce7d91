// Purpose: Define the WELVORO.Engine native ABI boundary for managed .NET callers.
// Owns: Native build flavor, capability flags, and native error codes.

using System;

namespace WELVORO.Engine.Native;

/// <summary>
/// Customer is zero, so a default-initialized value of this enum reads as Customer.
/// </summary>
public enum NativeEngineBuildFlavor
{
    Customer = 0,
    Developer = 1
}

/// <summary>
/// Each member is a single bit, so capabilities combine with bitwise OR and are tested by masking;
/// for example AmmbDecode | AmmbTickStream is 0x20 | 0x80 = 0xA0.
/// </summary>
[Flags]
public enum NativeEngineCapabilities : ulong
{
    None = 0,
    AllocationFreeSmoke = 1UL << 0,
    DeterministicMathSmoke = 1UL << 1,
    AccountingDecimal = 1UL << 2,
    PositionTransitions = 1UL << 3,
    BacktestCoreState = 1UL << 4,
    AmmbDecode = 1UL << 5,
    AmmbConsolidation = 1UL << 6,
    AmmbTickStream = 1UL << 7,
    OptimizationCore = 1UL << 8,
    ProviderDeterministicHelpers = 1UL << 9,
    AmmbMetadataScan = 1UL << 10,
    LicenseEnforcement = 1UL << 11,
    PortfolioCore = 1UL << 12,
    CurrencyConversion = 1UL << 13,
    CommissionSchedules = 1UL << 14,
    DynamicLeverage = 1UL << 15,
    TotalMarginAggregation = 1UL << 16,
    CommissionAssessmentScopes = 1UL << 17,
    CorporateActionAccounting = 1UL << 18,
    AuthoritativeOperationLedger = 1UL << 19,
    PortfolioAnalytics = 1UL << 20,
    OptimizationEquityVolatility = 1UL << 21,
    Selection = 1UL << 22,
    FactorResidualShrinkage = 1UL << 23,
    HistoricalQuoteDrain = 1UL << 24,
    CorporateActions = 1UL << 25,
    RegimeEngine = 1UL << 26,
    ExecutionOrchestration = 1UL << 27,
    RustBacktestDriver = 1UL << 28,
    NativePluginHost = 1UL << 29,
    StrategyHostSupervision = 1UL << 30,
    BrokerPackExecutionRouting = 1UL << 31,
    /// <summary>
    /// Bit 32 equals 4294967296, which does not fit in 32 bits, so the enum needs ulong as its base
    /// type.
    /// </summary>
    StrategyProcessBridge = 1UL << 32
}

/// <summary>
/// Codes are numbered explicitly so an integer status maps to a fixed member; Ok is zero and every
/// other value names a failure kind.
/// </summary>
internal enum NativeEngineError
{
    Ok = 0,
    InvalidArgument = 1,
    Overflow = 2,
    ArithmeticError = 3,
    Unsupported = 4,
    Cancelled = 5
}
