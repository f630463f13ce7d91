/*
 * Immutable result carrying the recommended contract for a provider, root and exchange, the
 * candidates weighed, the roll mode used, a roll-due flag and warnings.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Core.Futures;

/// <summary>Recommended authoritative contract for a root.</summary>
public sealed record FuturesRollRecommendation
{
    public required string ProviderId { get; init; }
    public required string Root { get; init; }
    public required string Exchange { get; init; }
    public required FuturesContractSpec Recommended { get; init; }
    public required IReadOnlyList<FuturesContractSpec> Candidates { get; init; }
    public required FuturesRollMode ModeUsed { get; init; }
    public bool RollDue { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Set from the UTC clock at construction unless an initializer supplies it.
    /// </summary>
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;
}
