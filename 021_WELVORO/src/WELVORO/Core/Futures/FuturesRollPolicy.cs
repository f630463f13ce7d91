/*
 * Immutable roll settings whose init-only properties keep the defaults shown unless an object
 * initializer or with-expression sets them.
 */
using System;

namespace WELVORO.Core.Futures;

public sealed record FuturesRollPolicy
{
    /// <summary>
    /// One shared instance, returned by Default on every call.
    /// </summary>
    private static readonly FuturesRollPolicy s_default = new();

    public FuturesRollMode Mode { get; init; }

    public int DaysBeforeExpiry { get; init; } = 8;

    public int CandidateCount { get; init; } = 6;

    public int ExpiryWarningDays { get; init; } = 7;

    public DateTime? RollsDueAtUtc { get; init; }

    public static FuturesRollPolicy Default => s_default;
}
